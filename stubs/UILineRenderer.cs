// Stand-in for UILineRenderer of the community Unity UI Extensions: a Graphic that keeps the points of
// its line (nothing is drawn).
using UnityEngine.UI;

namespace UnityEngine.UI.Extensions
{
    public class UILineRenderer : MaskableGraphic
    {
        [SerializeField] Vector2[] m_points = new Vector2[0];
        public Vector2[] Points { get => m_points; set => m_points = value ?? new Vector2[0]; }
    }
}
