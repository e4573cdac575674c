// Stand-in for Unity's Universal Render Pipeline camera data (UnityEngine.Rendering.Universal).
namespace UnityEngine.Rendering.Universal
{
    /// <summary>URP's per-camera settings; keeps the renderer index it is given.</summary>
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        internal int m_RendererIndex = -1;

        /// <summary>Picks the renderer of the pipeline asset's list the camera draws with.</summary>
        public void SetRenderer(int index)
        {
            m_RendererIndex = index;
        }
    }
}
