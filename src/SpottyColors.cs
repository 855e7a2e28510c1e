/*
 * Holds a palette of keyed colors. It picks several different colors at random by drawing from a
 * copy of the palette without putting picks back, and looks up a color by key, giving Color.clear
 * when nothing matches.
 */
using UnityEngine;
using System.Collections.Generic;

public class SpottyColors : MonoBehaviour
{
    public SpottyColor[] colors;

    public SpottyColor[] GetDifferentRandomColors(int quantity)
    {
        // The request is kept between 1 and the palette size.
        if (quantity < 1)
        {
            quantity = 1;
        }
        else
        if (quantity > colors.Length)
        {
            quantity = colors.Length;
        }

        SpottyColor[] result = new SpottyColor[quantity];
        // Each pick is removed from this copy, so no color is returned twice.
        List<SpottyColor> paletteColors = new List<SpottyColor>(colors);

        for (int i = 0; i < quantity; i ++)
        {    
            int position = Random.Range(0, paletteColors.Count);
            result[i] = paletteColors[position];
            paletteColors.RemoveAt(position);
        }

        return result;
    }
    
    public Color getColorByKey(string colorKey)
    {
        foreach (SpottyColor spotty in colors)
        {
            if (spotty.key == colorKey)
            {
                return spotty.color;
            }
        }
        return Color.clear;
    }
}

[System.Serializable]
public class SpottyColor
{
    public string key;
    public Color color;
    public Color textColor; // should contrast with background color for keeping reasonable visibility
}
