using UnityEngine;

/// <summary>
/// An individual block in a shape.
/// </summary>
public class TouristBlock : MonoBehaviour
{
    #region MEMBERS

    public UISprite _sprite;
    private UISprite _backgroundSprite;

    /// <summary>
    /// Gets or sets the color. This changes the color of only the sprite itself and not of the 
    /// background.
    /// </summary>
    /// <value>The color.</value>
    public Color color
    {
        get
        {
            return _sprite.color;
        }
        set
        {
            _sprite.color = value;
        }
    }

    public Color backgroundColor
    {
        get
        {
            return _backgroundSprite.color;
        }
        set
        {
            _backgroundSprite.color = value;
        }
    }

    public bool visible
    {
        get
        {
            return _sprite.gameObject.activeSelf;
        }
        set
        {
            _sprite.gameObject.SetActive(value);
        }
    }

    public char shape
    {
        get;
        set;
    }

    
    #endregion


    #region METHODS

    /// <summary>
    /// _sprite is replaced by the UISprite on this object, and whatever other UISprite comes last
    /// among the children becomes the background.
    /// </summary>
    void Start()
    {
        _sprite = GetComponent<UISprite>();
        UISprite[] sprites = GetComponentsInChildren<UISprite>();

        foreach (UISprite sprite in sprites)
        {
            // GetComponentsInChildren includes this object's own sprite, so that one is skipped.
            if (_sprite == sprite) continue;

            _backgroundSprite = sprite;
        }
    }

    #endregion
}
