/*
 * Adds a UIKeyBinding at start and, every frame, enables it only while no higher layer is both
 * visible and active and this object's own collider is not disabled.
 */
using UnityEngine;
using System.Collections.Generic;

public class BackButton : MonoBehaviour {
  public List<UIRect> higherLayers;
  public KeyCode keyCode;
  public UIKeyBinding.Modifier modifier;
  public UIKeyBinding.Action action;

  private UIKeyBinding _keyBinding;
  private BoxCollider _boxCollider;

  void Start() {
    _keyBinding = gameObject.AddComponent<UIKeyBinding>();
    _keyBinding.keyCode = keyCode;
    _keyBinding.modifier = modifier;
    _keyBinding.action = action;
    _keyBinding.enabled = false;
    _boxCollider = GetComponent<BoxCollider>();
  }
  void OnDisable() {
    if (_keyBinding) {
      _keyBinding.enabled = false;
    }
  }

  /// <summary>
  /// A layer blocks the key only when its alpha is nonzero and its object is active; a missing
  /// collider does not block.
  /// </summary>
  bool EnableKeyBinding() {
    foreach (UIRect _layer in higherLayers) {
      if (_layer.alpha != 0) {
        if (_layer.gameObject.activeSelf) {
          return false;
        }
      }
    }

    if (_boxCollider && !_boxCollider.enabled) {
      return false;
    }

    return true;
  }

  void Update() {
    _keyBinding.enabled = EnableKeyBinding();
  }
}
