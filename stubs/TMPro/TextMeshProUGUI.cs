// Stand-in for TextMesh Pro's TextMeshProUGUI (part of Unity's renderer): a plain stand-in that only holds its text.
namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// Setting text here only stores it, unlike TextMesh Pro, where it also marks the mesh for
        /// rebuilding.
        /// </summary>
        public string text { get; set; }
    }
}
