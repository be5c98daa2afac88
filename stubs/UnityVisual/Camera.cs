// Stand-in for the Unity engine: cameras (projection from their transform and lens), frustum planes, command buffers and graphics calls that draw nothing.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed partial class Camera
    {
        public delegate void CameraCallback(Camera cam);

        /// <summary>
        /// This callback runs only from Render in this stub, while Unity calls it for every enabled
        /// camera before culling on each frame it renders.
        /// </summary>
        public static CameraCallback onPreCull;

        private readonly List<(CameraEvent evt, CommandBuffer buffer)> m_CommandBuffers = new List<(CameraEvent, CommandBuffer)>();

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public bool allowHDR { get; set; } = true;
        public RenderTexture targetTexture { get; set; }

        /// <summary>
        /// Always the full screen or target texture size here, while Unity gives the camera's own
        /// pixel rect, scaled by dynamic resolution, so its value is smaller when the viewport rect
        /// does not cover the whole target.
        /// </summary>
        public int scaledPixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int scaledPixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        private float Aspect => scaledPixelHeight > 0 ? (float)scaledPixelWidth / scaledPixelHeight : 1f;

        // The first enabled camera whose GameObject is tagged "MainCamera".
        public static Camera main
        {
            get
            {
                foreach (Camera camera in FindObjectsOfType<Camera>())
                    if (camera.isActiveAndEnabled && camera.CompareTag("MainCamera")) return camera;
                return null;
            }
        }

        // Camera space: the camera looks along its local +z; scale is ignored.
        private Vector3 ToCameraSpace(Vector3 position) =>
            Quaternion.Inverse(transform.rotation) * (position - transform.position);

        // x and y run 0..1 across the view (bottom-left origin); z is the distance in front of the camera.
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = ToCameraSpace(position);
            float halfHeight, halfWidth;
            if (orthographic)
            {
                halfHeight = orthographicSize;
                halfWidth = halfHeight * Aspect;
                return new Vector3(0.5f + 0.5f * local.x / halfWidth, 0.5f + 0.5f * local.y / halfHeight, local.z);
            }
            halfHeight = (float)System.Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            halfWidth = halfHeight * Aspect;
            if (local.z == 0f) return new Vector3(0.5f, 0.5f, 0f);
            return new Vector3(0.5f + 0.5f * local.x / (local.z * halfWidth), 0.5f + 0.5f * local.y / (local.z * halfHeight), local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 viewport = WorldToViewportPoint(position);
            return new Vector3(viewport.x * scaledPixelWidth, viewport.y * scaledPixelHeight, viewport.z);
        }

        // Inward-facing planes in the engine's order: left, right, bottom, top, near, far.
        internal void FrustumPlanes(Plane[] planes)
        {
            Transform t = transform;
            Vector3 position = t.position, forward = t.forward, right = t.right, up = t.up;
            if (orthographic)
            {
                float halfHeight = orthographicSize, halfWidth = halfHeight * Aspect;
                planes[0] = new Plane(right, position - right * halfWidth);
                planes[1] = new Plane(-right, position + right * halfWidth);
                planes[2] = new Plane(up, position - up * halfHeight);
                planes[3] = new Plane(-up, position + up * halfHeight);
            }
            else
            {
                float halfHeight = (float)System.Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad), halfWidth = halfHeight * Aspect;
                planes[0] = new Plane((right + forward * halfWidth).normalized, position);
                planes[1] = new Plane((-right + forward * halfWidth).normalized, position);
                planes[2] = new Plane((up + forward * halfHeight).normalized, position);
                planes[3] = new Plane((-up + forward * halfHeight).normalized, position);
            }
            planes[4] = new Plane(forward, position + forward * nearClipPlane);
            planes[5] = new Plane(-forward, position + forward * farClipPlane);
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => m_CommandBuffers.Add((evt, buffer));

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => m_CommandBuffers.Remove((evt, buffer));

        public void RemoveAllCommandBuffers() => m_CommandBuffers.Clear();

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) =>
            m_CommandBuffers.FindAll(entry => entry.evt == evt).ConvertAll(entry => entry.buffer).ToArray();

        // Nothing is drawn: the pre-cull callback runs and the target texture comes to exist.
        public void Render()
        {
            onPreCull?.Invoke(this);
            if (targetTexture != null) targetTexture.MarkCreated();
        }
    }

    public static partial class GeometryUtility
    {
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) => camera.FrustumPlanes(planes);
    }

    public sealed partial class RectTransformUtility
    {
        // With no camera (a screen-space overlay canvas) world space is screen space.
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) =>
            cam == null ? new Vector2(worldPoint.x, worldPoint.y) : (Vector2)cam.WorldToScreenPoint(worldPoint);
    }

    public partial class Graphics
    {
        /// <summary>
        /// Copies nothing in this stub, so dest keeps its contents, whereas Unity draws source into
        /// dest through a full-screen pass.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }

        /// <summary>
        /// Draws nothing here, while Unity queues the mesh to be rendered in the current frame for
        /// the given camera and layer.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, Transform probeAnchor,
            LightProbeUsage lightProbeUsage, LightProbeProxyVolume lightProbeProxyVolume) { }
    }

    public sealed partial class GL
    {
        public static bool sRGBWrite { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public partial class CommandBuffer
    {
        public string name { get; set; } = "";

        /// <summary>
        /// Clear, Release and all the recording methods below have empty bodies, so a buffer
        /// returned by GetCommandBuffers holds no commands, whereas Unity records each call and
        /// replays it at the attached camera event.
        /// </summary>
        public void Clear() { }
        public void Release() { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) { }
        public void GetTemporaryRT(int nameID, int width, int height, int depthBuffer, FilterMode filter, RenderTextureFormat format,
            RenderTextureReadWrite readWrite, int antiAliasing) { }
        public void ReleaseTemporaryRT(int nameID) { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) { }
        public void SetViewport(Rect pixelRect) { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest, Material mat, int pass) { }
    }

    public partial struct RenderTargetIdentifier
    {
        private int m_NameID;
        private BuiltinRenderTextureType m_Type;

        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier { m_NameID = nameID };
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier { m_Type = type };
    }
}
