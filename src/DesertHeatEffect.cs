/*
 * Draws a heat-mirage distortion over a camera's image. RefreshCapture forces the camera into an
 * off-screen target and attaches a command buffer that copies each finished frame into a private
 * render texture. OnPostRender marks a frame as captured. DrawMirage, called during GUI repaint,
 * redraws that capture whole and then in horizontal strips shifted by HeatMiragePolicy offsets
 * weighted by the owner's shadow exposure. Detach removes the buffer and restores the camera's
 * earlier off-screen flag. Any exception during setup disables the effect for the rest of the
 * component's life.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace BelteVo
{
    public sealed class DesertHeatEffect : MonoBehaviour
    {
        public DesertRuntime Owner;

        private Camera camera;
        private RenderTexture captured;
        private CommandBuffer commands;

        /// <summary>
        /// Set once setup throws. After that, RefreshCapture only detaches.
        /// </summary>
        private bool failed;
        private bool ownsOffscreen;
        /// <summary>
        /// The camera's forceIntoRenderTexture value before this component changed it. Detach
        /// restores it only while ownsOffscreen is set.
        /// </summary>
        private bool previousOffscreen;
        private bool topOrigin;
        private readonly float[] sourceU = new float[HeatMiragePolicy.Bands];
        private readonly float[] sourceV = new float[HeatMiragePolicy.Bands];
        private float lastTime = -100f;
        private float lastStrength = -1f;
        /// <summary>
        /// Frame count of the last post-render with the buffer attached. A negative value means
        /// there is no capture yet, and DrawMirage stays idle.
        /// </summary>
        private int renderedFrame = -10;

        public void Bind(Camera cam, DesertRuntime owner)
        {
            camera = cam;
            Owner = owner;
        }

        /// <summary>
        /// If any condition here is false, RefreshCapture tears down the capture and DrawMirage
        /// draws nothing, so pausing or ending the game removes the effect.
        /// </summary>
        bool Active
        {
            get
            {
                return
                    Owner != null
                    && camera != null
                    && camera.enabled
                    && DesertRuntime.HeatActive
                    && Owner.HeatIntensity > 0f
                    && !GameSessionHandler.GameIsPaused
                    && !GameSessionHandler.HasGameEnded();
            }
        }

        public void RefreshCapture()
        {
            if (!Active || failed)
            {
                Detach();
                return;
            }

            try
            {
                int width = HeatMiragePolicy.CaptureWidth(
                    camera.pixelWidth,
                    camera.pixelHeight
                );
                int height = HeatMiragePolicy.CaptureHeight(
                    camera.pixelWidth,
                    camera.pixelHeight
                );

                // The texture is rebuilt whenever the policy size changes. The old buffer is
                // detached first because it was recorded against the old texture.
                if (
                    captured == null
                    || !captured.IsCreated()
                    || captured.width != width
                    || captured.height != height
                )
                {
                    Detach();
                    if (captured != null)
                    {
                        captured.Release();
                        Destroy(captured);
                    }

                    captured = new RenderTexture(
                        width,
                        height,
                        0,
                        RenderTextureFormat.ARGB32
                    );
                    captured.name = "MELVOLIN bounded heat mirage capture";
                    captured.filterMode = FilterMode.Bilinear;
                    captured.wrapMode = TextureWrapMode.Clamp;
                    captured.hideFlags = HideFlags.HideAndDontSave;
                    // Throwing here sends control to the catch below, which marks the effect as
                    // failed.
                    if (!captured.Create())
                    {
                        throw new System.InvalidOperationException(
                            "A captura da camera nao foi criada."
                        );
                    }
                }

                // The buffer is built once per attach and kept while the size holds, so it is not
                // added to the camera again on every call.
                if (commands == null)
                {
                    previousOffscreen = camera.forceIntoRenderTexture;
                    ownsOffscreen = true;
                    camera.forceIntoRenderTexture = true;
                    topOrigin = SystemInfo.graphicsUVStartsAtTop;

                    commands = new CommandBuffer();
                    commands.name = "MELVOLIN heat: capture final camera image";
                    commands.Blit(
                        BuiltinRenderTextureType.CameraTarget,
                        captured
                    );
                    commands.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
                    camera.AddCommandBuffer(CameraEvent.AfterEverything, commands);
                    // Clears the frame marker and the time sentinel, so drawing waits for a fresh
                    // capture through the new buffer.
                    renderedFrame = -10;
                    lastTime = -100f;
                }
            }
            catch (System.Exception error)
            {
                failed = true;
                Detach();
                if (MelvolinPlugin.Log != null)
                {
                    MelvolinPlugin.Log.LogWarning(
                        "MELVOLIN miragem: " + error.Message
                    );
                }
            }
        }

        void OnPostRender()
        {
            // Records only frames where the buffer was attached and the effect was active, so
            // DrawMirage can tell whether the capture is current.
            if (commands != null && Active)
            {
                renderedFrame = Time.frameCount;
            }
        }

        public void DrawMirage()
        {
            // Draws only on Repaint and only when the capture comes from this frame or the
            // previous one, so no stale image is shown once capturing stops.
            if (
                Event.current == null
                || Event.current.type != EventType.Repaint
                || !Active
                || commands == null
                || captured == null
                || !captured.IsCreated()
                || renderedFrame < 0
                || Time.frameCount - renderedFrame > 1
            )
            {
                return;
            }

            float time = Owner.HeatTime;
            float intensity = Owner.HeatIntensity;
            if (
                HeatMiragePolicy.NeedsRefresh(
                    time,
                    lastTime,
                    intensity,
                    lastStrength
                )
            )
            {
                // The strip offsets are only rebuilt when time or strength has changed enough,
                // which saves three shadow samples per strip.
                for (int i = 0; i < HeatMiragePolicy.Bands; i++)
                {
                    // Band centres run from top to bottom: band 0 sits just below v = 1, and each
                    // band spans 1 / Bands of the height.
                    float v = 1f - (i + .5f) / HeatMiragePolicy.Bands;
                    // Averages exposure at three points across the width to get one exposure value
                    // for the whole strip.
                    float exposure = (
                        Owner.Exposure(.2f, v)
                        + Owner.Exposure(.5f, v)
                        + Owner.Exposure(.8f, v)
                    ) / 3f;
                    sourceU[i] = HeatMiragePolicy.OffsetU(v, time, intensity, exposure);
                    sourceV[i] = HeatMiragePolicy.SourceV(i, time, intensity, exposure);
                }
                lastTime = time;
                lastStrength = intensity;
            }

            Rect target = camera.rect;
            // camera.rect is normalized with its origin at the bottom-left, while GUI space starts
            // at the top-left, so y is flipped. A viewport with y 0 and height 0.5 maps to the
            // lower half of the screen, starting at 0.5 * Screen.height.
            Rect area = new Rect(
                target.x * Screen.width,
                (1f - target.yMax) * Screen.height,
                target.width * Screen.width,
                target.height * Screen.height
            );
            int height = Mathf.RoundToInt(area.height);
            if (height <= 0 || area.width <= 0f)
            {
                return;
            }

            // GUI color and matrix are reset so the capture is drawn untinted at screen scale. The
            // finally blocks restore them even if drawing throws.
            Color originalColor = GUI.color;
            Matrix4x4 originalMatrix = GUI.matrix;
            GUI.color = Color.white;
            GUI.matrix = Matrix4x4.identity;
            try
            {
                GUI.BeginGroup(area);
                try
                {
                    // The whole capture is drawn first, so any strips skipped below still show the
                    // undistorted image.
                    GUI.DrawTextureWithTexCoords(
                        new Rect(0f, 0f, area.width, area.height),
                        captured,
                        new Rect(
                            0f,
                            HeatCaptureOrientation.Start(0f, topOrigin),
                            1f,
                            HeatCaptureOrientation.Height(1f, topOrigin)
                        ),
                        false
                    );

                    for (int i = 0; i < HeatMiragePolicy.Bands; i++)
                    {
                        float v = 1f - (i + .5f) / HeatMiragePolicy.Bands;
                        // Bands within 6 percent of the top or bottom edge are left undistorted.
                        if (v < .06f || v > .94f)
                        {
                            continue;
                        }
                        // Strip edges come from adjacent boundaries, so consecutive strips tile
                        // the height. A strip left empty by rounding is skipped.
                        int top = HeatMiragePolicy.PixelBoundary(i, height);
                        int bottom = HeatMiragePolicy.PixelBoundary(i + 1, height);
                        if (bottom <= top)
                        {
                            continue;
                        }
                        // Each strip samples a band-tall slice starting at sourceV, shifted
                        // horizontally by sourceU. Both coordinates pass through
                        // HeatCaptureOrientation with the platform's UV-origin flag.
                        GUI.DrawTextureWithTexCoords(
                            new Rect(0f, top, area.width, bottom - top),
                            captured,
                            new Rect(
                                sourceU[i],
                                HeatCaptureOrientation.Start(sourceV[i], topOrigin),
                                1f,
                                HeatCaptureOrientation.Height(
                                    1f / HeatMiragePolicy.Bands,
                                    topOrigin
                                )
                            ),
                            false
                        );
                    }
                }
                finally
                {
                    GUI.EndGroup();
                }
            }
            finally
            {
                GUI.color = originalColor;
                GUI.matrix = originalMatrix;
            }
        }

        void Detach()
        {
            if (commands != null)
            {
                if (camera != null)
                {
                    camera.RemoveCommandBuffer(CameraEvent.AfterEverything, commands);
                }
                commands.Release();
                commands = null;
            }
            // Restores only a camera flag this component set. If it never took ownership, the
            // camera is left untouched.
            if (ownsOffscreen)
            {
                if (camera != null)
                {
                    camera.forceIntoRenderTexture = previousOffscreen;
                }
                ownsOffscreen = false;
            }
            renderedFrame = -10;
        }

        /// <summary>
        /// Disabling detaches but keeps the texture for reuse. OnDestroy also releases the texture.
        /// </summary>
        void OnDisable()
        {
            Detach();
        }

        void OnDestroy()
        {
            Detach();
            if (captured != null)
            {
                captured.Release();
                Destroy(captured);
                captured = null;
            }
        }
    }
}
