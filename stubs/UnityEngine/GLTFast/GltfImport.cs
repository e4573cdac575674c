// Stand-in for the glTFast package (GLTFast, GLTFast.Export): there is no glTF importer here, so an import reports failure.
using System;
using System.Threading.Tasks;

namespace GLTFast
{
    /// <summary>Loads a glTF file and instantiates its scenes; the stand-in loads nothing.</summary>
    public class GltfImport
    {
        /// <summary>Reports failure: the stand-in cannot read glTF.</summary>
        public Task<bool> Load(Uri url)
        {
            UnityEngine.Debug.LogWarning("glTFast stand-in: cannot import " + url);
            return Task.FromResult(false);
        }

        /// <summary>Nothing was loaded, so nothing is instantiated.</summary>
        public Task<bool> InstantiateMainSceneAsync(UnityEngine.Transform parent)
        {
            return Task.FromResult(false);
        }
    }
}

namespace GLTFast.Export
{
    /// <summary>glTFast's scene exporter: here only so that the game's `using GLTFast.Export;` resolves; nothing calls it.</summary>
    public class GameObjectExport
    {
    }
}
