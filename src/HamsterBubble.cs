/*
 * Shows a hamster's bubble sprite: white on reset and red on error. On pop it hides the bubble and
 * places an animated clone of the given HamsterBubblePop at the bubble's position.
 */
using UnityEngine;

public class HamsterBubble : MonoBehaviour
{
  public string[] _idleSequence;
  public string[] _wrongSequence;
  public string[] _popSequence;

  UISprite _sprite;

  void Start()
  {
    _sprite = GetComponentInChildren<UISprite>();
  }

  public void Reset()
  {
    _sprite.alpha = 1;
    _sprite.spriteName = "bubble_white";
  }
  
  public void Pop(HamsterBubblePop popper)
  {
    _sprite.alpha = 0;
    
    var bubble = popper.Clone();
    if(bubble != null) {
      bubble.transform.position = transform.position;
      bubble.Pop();
    }
  }

  public void Error()
  {
    _sprite.spriteName = "bubble_red";
  }
}
