// Stand-in for Unity UI Extensions' UILineRenderer (UnityEngine.UI.Extensions): a line graphic,
// written from the scripts' calls; headless, it only holds its points (and the Graphic's colour).
namespace UnityEngine.UI.Extensions
{
    public class UILineRenderer : MaskableGraphic
    {
        public Vector2[] Points = new Vector2[0];

        // A UI graphic sits on a RectTransform; a plain Transform is swapped for one when first asked.
        public RectTransform rectTransform
        {
            get { return transform as RectTransform ?? gameObject.AddComponent<RectTransform>(); }
        }
    }
}
