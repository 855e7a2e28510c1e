/*
 * Puts the player's display first and last names into this object's UILabel, if it has one.
 */
using UnityEngine;

public class FullName : MonoBehaviour
{
    void Start()
    {
        var label = GetComponent<UILabel>();
        if (label != null)
        {
            label.text = UserDataManager.instance.displayFirstName + " " + UserDataManager.instance.displayLastName;
        }
    }
}
