/*
 * Exposes a child-free UISprite on the same object through properties, so code can set its sprite
 * name from a format string, give it a square size and tint it. The weight value is only stored,
 * and nothing in this class reads it.
 */
using UnityEngine;

public class ArbitraryWeight : MonoBehaviour {

    public int weight
    {
        get;
        set;
    }

    public string shapeNameFormat
    {
        get;
        set;
    }

    public string shape
    {
        get
        {
            return _shapeName;
        }

        set
        {
            _shapeName = value;
            // shapeNameFormat must be set before shape, because the name is formatted at once: the
            // format "Shape_{0}" with "Star" gives "Shape_Star".
            _sprite.spriteName = string.Format(shapeNameFormat, value);
        }
    }

    public int size
    {
        get
        {
            return _sprite.width;
        }

        set
        {
            // Width and height always get the same value, so the sprite stays square, and the
            // getter reports only the width.
            _sprite.width = value;
            _sprite.height = value;
        }
    }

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

    private void Awake()
    {
        _sprite = GetComponent<UISprite>();
    }

    private void Start()
    {
        // _sprite is found in Awake, so shape, size or color can be set right after instantiation.
        _sprite = GetComponent<UISprite>();
    }

    private UISprite    _sprite;
    private string      _shapeName;
}
