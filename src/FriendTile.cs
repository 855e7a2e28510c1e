/*
 * Shows one friend entry with a Facebook avatar and name. setFriend stores the id, puts the image
 * on a material that belongs to this tile alone, and activates the tile. Its two properties read
 * the id back and read the name from the label.
 */
using UnityEngine;
using Facebook;

public class FriendTile : MonoBehaviour {
    public UITexture _image;
    public UILabel _name;

    string _facebookID;
    bool _ownMaterial;

    public string facebookID
    {
        get
        {
            return _facebookID;
        }
    }

    public string facebookName
    {
        get
        {
            return _name.text;
        }
    }

    /// <summary>
    /// Can run before Start on a freshly cloned tile, hence the material copy here as well.
    /// </summary>
    public void setFriend(string fbID, Texture2D image, string name)
    {
        _facebookID = fbID;
        ensureOwnMaterial();
        _image.mainTexture = null;
        _image.mainTexture = image;
        _image.material.mainTexture = image;

        _name.text = name;

        gameObject.SetActive(true);
    }

    void Start()
    {
        ensureOwnMaterial();
    }

    /// <summary>
    /// Copies the material once per tile, so assigning a texture changes only this tile and not
    /// others sharing the original material; the flag stops a second copy.
    /// </summary>
    void ensureOwnMaterial()
    {
        if (_ownMaterial) return;
        _image.material = Instantiate(_image.material) as Material;
        _ownMaterial = true;
    }
}
