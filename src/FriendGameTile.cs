/*
 * Tile holding sprite and label references plus ChallengeData; the constructor creates it so _data
 * starts non-null.
 */
using UnityEngine;

public class FriendGameTile : MonoBehaviour {
    public UISprite _background;
    public UISprite _divider;
    public UISprite _icon;
    public UILabel _name;
    public UILabel _domain;

    public ChallengeData _data;

    public FriendGameTile()
    {
        _data = new ChallengeData();
    }
}
