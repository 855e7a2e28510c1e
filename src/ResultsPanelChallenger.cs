/*
 * Drives one challenger entry on a results panel: a slide-in tween played by show, plus an avatar
 * and name filled asynchronously from two Facebook Graph requests. The tween is looked up either
 * in Start or on the first show, whichever runs first, so show works even before Start.
 */
using UnityEngine;

public class ResultsPanelChallenger : MonoBehaviour
{
 	private TweenPosition _slideTween;
	
	public UITexture _avatar;
	public UILabel _name;
	public ResultsPanelScoreLine _score;
	public GameObject _avatarSpinner;
	public TweenPosition _resultTween;


	// Use this for initialization
	void Start() {
		_slideTween = GetComponent<TweenPosition>();
		_slideTween.ResetToBeginning();
	}
	
	public void show() {
		// Covers show being called before Start has cached the tween.
		if(_slideTween == null) {
			_slideTween = GetComponent<TweenPosition>();
			_slideTween.ResetToBeginning();
		}
		_slideTween.PlayForward();
	}

	public void fetchAvatar(string id) {
		// The spinner stays visible until the picture request's callback assigns the texture; the
		// name request finishes independently and in any order.
		_avatarSpinner.gameObject.SetActive(true);
		// Fetch their image
		FB.API("/" + id + "/picture?type=square", Facebook.HttpMethod.GET, delegate(FBResult texture) {
			_avatar.mainTexture = texture.Texture;
			_avatarSpinner.gameObject.SetActive(false);
		});

		// Fetch their profile for their name
		FB.API("/" + id + "/", Facebook.HttpMethod.GET, delegate (FBResult profile) {
			SimpleJSON.JSONNode userInfo  = SimpleJSON.JSON.Parse(profile.Text);
			// The display name is the profile's first and last name joined by a single space.
			_name.text = userInfo["first_name"].Value + " " + userInfo["last_name"];	
		});
	}
}
