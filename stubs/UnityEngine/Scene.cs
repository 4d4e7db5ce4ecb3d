/*
 * Stands in for the Unity engine's scene objects: renderers, meshes, materials and cameras. No
 * renderer is rebuilt here: a camera's Render fills its target with its background colour and
 * draws nothing else, and Camera.main is null unless the host makes one.
 */
namespace UnityEngine
{
    public class Material : Object
    {
        public Texture mainTexture { get; set; }
        public bool HasProperty(string property) { return property == "_MainTex"; }
    }

    public class Mesh : Object
    {
        public bool isReadable { get; set; } = true;
        public Vector3[] normals { get; set; } = new Vector3[0];
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    /// <summary>What draws a mesh: its materials and the box it takes in the world.</summary>
    public class Renderer : Component
    {
        Bounds? box;
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material material { get { return sharedMaterials.Length > 0 ? sharedMaterials[0] : null; } }

        /// <summary>A unit box at the transform's place unless the maker sets one.</summary>
        public Bounds bounds
        {
            get { return box ?? new Bounds(transform.position, Vector3.one); }
            set { box = value; }
        }
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
    }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        /// <summary>The player's camera: none unless the host makes one.</summary>
        public static Camera main { get; set; }
        public float fieldOfView { get; set; } = 60f;
        public float aspect { get; set; } = 1f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public int cullingMask { get; set; } = -1;
        public RenderTexture targetTexture { get; set; }

        /// <summary>Fills the target with the background colour: no scene is drawn.</summary>
        public void Render()
        {
            if (targetTexture != null) targetTexture.Fill(backgroundColor);
        }
    }
}
