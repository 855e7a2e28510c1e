/*
 * A one-shot pop effect. Clone copies this object under the same parent and runs Start on the copy
 * at once, so its sprite is cached before use. Pop then plays five frames, 0.05 seconds each, and
 * destroys the object.
 */
using UnityEngine;
using System.Collections;

public class HamsterBubblePop : MonoBehaviour
{
  public UISprite _sprite;

  float _endTime;

  void Start()
  {
    _sprite = GetComponentInChildren<UISprite>();
  }

  IEnumerator PopAnimation()
  {
    var frame = 0;
    while(frame < 5) {
      _sprite.spriteName = "bubble_green-" + (frame % 5).ToString("D1");
      frame++;
      yield return new WaitForSeconds(0.05f);
    }

    NGUITools.Destroy(gameObject);
  }

  public void Pop()
  {
    StartCoroutine(PopAnimation());
  }

  public void Destroy()
  {
    _sprite.spriteName = "bubble_red";
  }

  public HamsterBubblePop Clone()
  {
    var obj = NGUITools.AddChild(transform.parent.gameObject, gameObject);
    var bubble = obj.GetComponent<HamsterBubblePop>();
    bubble.Start();
    return bubble;
  }
}
