/*
 * Controls one answer slot. It picks which child cluster is shown, fades the whole slot through
 * its alpha tween, and shows a text label with a ring sprite that can fill over time. Start
 * gathers the children and must run before numClusters, cluster, text or hidden are used.
 */
using UnityEngine;
using System.Collections;

public class RedHerringGroup : MonoBehaviour {
	private RedHerringCluster[] _clusters;
	private UILabel _text;

	private int _activeClusterId;

    public int numClusters {
		set {
			// A value of 3 activates the third child cluster (index 2) and deactivates all the
			// others.
			_activeClusterId = value-1;

			for(int i = 0; i < _clusters.Length; i++) {
				bool activeValue = i == _activeClusterId;
				//only call update if there is a change
				if(activeValue != _clusters[i].gameObject.activeSelf)
					_clusters[i].gameObject.SetActive(activeValue);
				_clusters[i].parentGroup = this;

			}
		}
		get {
			return _activeClusterId+1;
		}
	}

	public RedHerringCluster cluster {
		get {
			return _clusters[_activeClusterId];
		}
	}

	public string text {
		get {
			return _text.text;
		}
		set {
			_text.text = value;

			//when setting a prompt, clear the illustrations
			if(value != string.Empty) {
				foreach(RedHerringCluster cluster in _clusters) {
					cluster.gameObject.SetActive(false);
				}
			}
		}
	}

	public Color textColor {
		get {
			return _text.color;
		}
		set {
			_text.color = value;
		}
	}

	public bool hidden {
		get {
			// Reads true whenever alpha is below 1, including partway through a fade-in.
			return _alphaTween.value < 1;
		}
		set {
			_alphaTween.Play(!value);
			
			//if hiding the orbs, hide the alerts and checks
			if(value) {
				// Hiding also empties the ring fill.
				_ringSprite.fillAmount = 0;
			}
		}
	}

	private TweenAlpha _alphaTween;

	private UISprite _ringSprite;
	public float ringDisplayTime {
		set {
			StartCoroutine(fillTween(value));
		}
	}

	private IEnumerator fillTween(float duration) {
		float t = 0;
		//fill the ring gradually
		while(_ringSprite.fillAmount < 1) {
			// t grows by deltaTime/duration, so the ring fills in about duration seconds, and the
			// loop ends once the fill reaches 1.
			_ringSprite.fillAmount = Mathf.Lerp(0,1,t);
			t += Time.deltaTime / duration;

			yield return new WaitForEndOfFrame();
		}
	}

	void Start () {
		_clusters = GetComponentsInChildren<RedHerringCluster>();
		_alphaTween = GetComponent<TweenAlpha>();
		
		_alphaTween.ResetToBeginning();

		_text = GetComponentInChildren<UILabel>();

		_ringSprite = _text.GetComponentInChildren<UISprite>();
		
		_ringSprite.fillAmount = 0;

		text = string.Empty;
	}
}
