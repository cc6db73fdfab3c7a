/*
 * Exports the current session profile and a picture of the main-menu character to files in a
 * .evrivo/profile-bridge folder beside the game executable, and does nothing while a raid world is
 * loaded. Update runs a two-second poll that tracks raid and inventory-screen state. From that
 * poll, TryPublishProfile writes a JSON snapshot when the data changes, when a heartbeat is due or
 * when a transition forces it, and bridge-status.json is kept in step. Leaving a raid or the
 * character screen queues a portrait refresh. On the main menu that refresh starts a coroutine
 * which renders the menu body once in colour and once as an alpha mask, then crops, scales and
 * saves a transparent PNG. A generation counter, bumped on each refresh request and on raid entry,
 * lets a capture that is already scheduled see that it is stale, and every file goes through
 * WriteAtomic's temporary-file swap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using Comfort.Common;
using EFT;
using Newtonsoft.Json;
using UnityEngine;

namespace EVRIVO.ProfileBridge
{
    /// <summary>
    /// Both dependencies are hard, so BepInEx loads this plugin only when the two named core
    /// plugins are present.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency("com.SPT.core", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.fika.core", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class ProfileBridgePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.evrivo.profilebridge";
        public const string PluginName = "EVRIVO Profile Bridge";
        public const string PluginVersion = "0.3.0";
        /// <summary>
        /// Passed as the template argument to the inventory's GetAllItemByTemplate when
        /// TryGetRoubleBalance sums stack counts.
        /// </summary>
        private const string RoubleTemplateId = "5449016a4bdc2d6f028b456f";
        /// <summary>
        /// Measured in real time (Time.realtimeSinceStartup), so the poll rate does not follow
        /// Time.timeScale.
        /// </summary>
        private const float PollIntervalSeconds = 2.0f;
        /// <summary>
        /// An unchanged snapshot is still rewritten once this many seconds have passed since the
        /// last write, so GeneratedAtUtc keeps moving forward.
        /// </summary>
        private const double HeartbeatSeconds = 30.0;
        /// <summary>
        /// The saved portrait is always a square of this side, whatever size the crop had.
        /// </summary>
        private const int TargetPortraitSize = 512;
        private const float PortraitCaptureWidthFraction = 0.44f;
        private const float PortraitCaptureHeightFraction = 0.57f;
        private const float PortraitCenterXFraction = 0.5f;
        private const float PortraitCenterYFraction = 0.6f;
        /// <summary>
        /// Caps on the off-screen render size for the two portrait passes;
        /// CalculateSourceCameraRenderSize scales larger sources down to fit inside them while
        /// keeping the aspect ratio.
        /// </summary>
        private const int MaxTransparentRenderWidth = 1920;
        private const int MaxTransparentRenderHeight = 1080;
        private const float TransparentPortraitBodyHeightFraction = 0.64f;
        private const float TransparentPortraitFramingMargin = 1.18f;
        private const float TransparentPortraitKeyLightIntensity = 1.75f;
        private const float TransparentPortraitFillLightIntensity = 0.90f;

        /// <summary>
        /// The four paths are set once in Awake; WriteStatus checks for a null status path and
        /// returns early.
        /// </summary>
        private string _outputDirectory;
        private string _profilePath;
        private string _statusPath;
        private string _portraitPath;
        /// <summary>
        /// Compact JSON of the last snapshot that was written, without the envelope or its
        /// timestamp, compared ordinally with each new snapshot to detect a change.
        /// </summary>
        private string _lastStableProfileJson;
        private string _lastPortraitSignature;
        /// <summary>
        /// Starting at MinValue makes the heartbeat due on the first TryPublishProfile call.
        /// </summary>
        private DateTime _lastWriteUtc = DateTime.MinValue;
        private float _nextPollTime;
        /// <summary>
        /// Set only in Awake; Update and OnApplicationQuit check it before doing anything.
        /// </summary>
        private bool _disabled;
        /// <summary>
        /// Set before the capture coroutine starts and cleared in its finally block (or in the
        /// scheduler's catch), so at most one capture is queued at a time.
        /// </summary>
        private bool _portraitCaptureInProgress;
        /// <summary>
        /// True from the start, so the first main-menu visit after load already produces a
        /// portrait, with the reason "startup".
        /// </summary>
        private bool _portraitRefreshPending = true;
        private bool _raidDormant;
        /// <summary>
        /// Together with _wasCharacterScreenActive this detects the inventory-to-menu edge; it
        /// needs one earlier observation, so the first poll after startup or after a raid cannot
        /// report a transition.
        /// </summary>
        private bool _hasObservedCharacterScreenState;
        private bool _wasCharacterScreenActive;
        private float _portraitRefreshRequestedAt;
        private string _portraitRefreshReason = "startup";
        private bool _hasLoggedMainMenuReady;
        /// <summary>
        /// Incremented by RequestPortraitRefresh and EnterRaidDormancy; a capture coroutine carries
        /// the value it saw when scheduled and gives up if the field has changed since.
        /// </summary>
        private int _portraitRefreshGeneration;

        /// <summary>
        /// Derives the output paths, stays disabled on a headless installation, and otherwise
        /// creates the folder and writes an initial waiting-for-profile status.
        /// </summary>
        private void Awake()
        {
            // The export folder sits next to the executable rather than under the BepInEx folder.
            var gameRoot = ResolveGameRootPath();
            _outputDirectory = Path.Combine(
                gameRoot,
                ".evrivo",
                "profile-bridge");
            _profilePath = Path.Combine(_outputDirectory, "profile-snapshot.json");
            _statusPath = Path.Combine(_outputDirectory, "bridge-status.json");
            _portraitPath = Path.Combine(_outputDirectory, "pmc-portrait.png");

            // Headless Fika installations are not supported; the bridge stays disabled there.
            if (File.Exists(Path.Combine(gameRoot, "BepInEx", "plugins", "Fika", "Fika.Headless.dll")))
            {
                _disabled = true;
                Logger.LogInfo("Headless Fika installation detected. EVRIVO Profile Bridge is disabled on this machine.");
                return;
            }

            // WriteStatus catches its own exceptions, so this catch mainly covers CreateDirectory
            // failing, which disables the bridge for the session.
            try
            {
                Directory.CreateDirectory(_outputDirectory);
                WriteStatus("waiting-for-profile", null);
                // Stamps the time of the initial "startup" request that _portraitRefreshPending
                // already holds, so the capture log can report elapsed seconds.
                _portraitRefreshRequestedAt = Time.realtimeSinceStartup;
                Logger.LogInfo($"{PluginName} {PluginVersion} loaded. Export path: {_outputDirectory}");
            }
            catch (Exception exception)
            {
                _disabled = true;
                Logger.LogError($"Unable to initialize profile export directory: {exception}");
            }
        }

        /// <summary>
        /// Returns the directory of the running executable. If MainModule is unavailable or any
        /// lookup throws, it falls back to AppContext.BaseDirectory.
        /// </summary>
        private static string ResolveGameRootPath()
        {
            try
            {
                var processDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule?.FileName);
                if (!string.IsNullOrWhiteSpace(processDirectory))
                {
                    return processDirectory;
                }
            }
            catch
            {
                // Fall back to the application base directory below.
            }

            // Trimming the trailing separator makes the fallback look like a directory path from
            // Path.GetDirectoryName, which never ends in a separator.
            return AppContext.BaseDirectory
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        /// <summary>
        /// The checks run in a fixed order: disabled first, then the raid world, then the first
        /// frame after a raid, then the poll throttle. Only the last of these reaches profile
        /// export and portrait scheduling.
        /// </summary>
        private void Update()
        {
            if (_disabled)
            {
                return;
            }

            // Checked every frame, before the throttle, so entering a raid stops all work at once;
            // EnterRaidDormancy returns early on every frame after the first.
            if (IsGameplayWorldLoaded())
            {
                EnterRaidDormancy();
                return;
            }

            // The first frame with no world after dormancy does its own forced export and returns,
            // skipping the regular poll on that frame.
            if (_raidDormant)
            {
                ExitRaidDormancy();
                return;
            }

            if (Time.realtimeSinceStartup < _nextPollTime)
            {
                return;
            }

            // Scheduled from the current time, not the previous deadline, so a slow frame only
            // delays the next poll and never causes a burst of catch-up polls.
            _nextPollTime = Time.realtimeSinceStartup + PollIntervalSeconds;

            // The transition fires only when the previous poll saw the inventory screen and this
            // poll does not. For example, open on one poll and closed on the next refreshes the
            // data; closed on both does not.
            var shouldRefreshProfileOnTransition = false;
            var characterScreenActive = false;
            var mainMenuActive = false;
            // Without an application instance the screen state is left as it was and
            // mainMenuActive stays false, so no portrait work is scheduled on that poll.
            if (TarkovApplication.Exist(out var app) && app != null)
            {
                characterScreenActive = IsCharacterScreenActive();
                shouldRefreshProfileOnTransition =
                    _hasObservedCharacterScreenState
                    && _wasCharacterScreenActive
                    && !characterScreenActive;

                _wasCharacterScreenActive = characterScreenActive;
                _hasObservedCharacterScreenState = true;
                // The main menu counts as active only when the inventory screen is not, so a
                // capture never runs while the character screen is on top.
                mainMenuActive = !characterScreenActive && IsMainMenuActive();
            }

            // A forced write skips the change and heartbeat checks, so the snapshot is rewritten
            // straight after the player leaves the inventory even when no value changed.
            if (shouldRefreshProfileOnTransition)
            {
                Logger.LogInfo("Character-to-menu transition detected. Refreshing EVRIVO profile snapshot and queuing PMC portrait refresh for main-menu readiness.");
                RequestPortraitRefresh("Character screen exit");
                TryPublishProfile(forceWrite: true);
            }
            else
            {
                TryPublishProfile();
            }

            // A pending portrait is retried on each poll, every two seconds, until a capture for
            // the current request succeeds.
            if (_portraitRefreshPending && mainMenuActive)
            {
                // Logged once per request; RequestPortraitRefresh and a completed capture both
                // reset the flag.
                if (!_hasLoggedMainMenuReady)
                {
                    Logger.LogInfo($"Main menu detected. Polling for PMC PlayerBody and source camera before {_portraitRefreshReason} portrait capture.");
                    _hasLoggedMainMenuReady = true;
                }

                TrySchedulePendingPortraitCapture();
            }
        }

        /// <summary>
        /// Runs once per raid. Bumping the generation makes any capture coroutine already in flight
        /// discard itself. Clearing the pending flag stops portrait work until ExitRaidDormancy
        /// queues a new request, and the screen-tracking reset keeps pre-raid state from firing a
        /// false transition afterwards.
        /// </summary>
        private void EnterRaidDormancy()
        {
            if (_raidDormant)
            {
                return;
            }

            _raidDormant = true;
            _portraitRefreshGeneration++;
            _portraitRefreshPending = false;
            _hasLoggedMainMenuReady = false;
            _hasObservedCharacterScreenState = false;
            _wasCharacterScreenActive = false;
            Logger.LogDebug("Active EFT GameWorld detected. EVRIVO Profile Bridge is dormant until the world unloads.");
        }

        /// <summary>
        /// Called once on the first frame after the world unloads. It resets screen tracking,
        /// queues a portrait with reason "raid return" and forces an export.
        /// </summary>
        private void ExitRaidDormancy()
        {
            _raidDormant = false;
            _hasObservedCharacterScreenState = false;
            _wasCharacterScreenActive = false;
            Logger.LogInfo("Raid-to-menu transition detected. Refreshing EVRIVO profile snapshot and queuing PMC portrait refresh for main-menu readiness.");
            RequestPortraitRefresh("raid return");
            TryPublishProfile(forceWrite: true);
            // Pushes the next regular poll two seconds out so it does not run right behind the
            // forced export.
            _nextPollTime = Time.realtimeSinceStartup + PollIntervalSeconds;
        }

        /// <summary>
        /// Forces a final export on exit while on the menu; during a raid nothing is written.
        /// </summary>
        private void OnApplicationQuit()
        {
            // Only export on quit when no raid world is loaded.
            if (!_disabled && !IsGameplayWorldLoaded())
            {
                TryPublishProfile(forceWrite: true);
            }
        }

        /// <summary>
        /// Builds a snapshot from the session profile and compares its compact JSON with the last
        /// one written. It writes the indented envelope only when forced, when the data changed or
        /// when the heartbeat is due, and updates bridge-status.json each time it writes or fails.
        /// </summary>
        private void TryPublishProfile(bool forceWrite = false)
        {
            // Never touch profile/session services from inside a raid.
            if (IsGameplayWorldLoaded())
            {
                return;
            }

            try
            {
                // The waiting status is rewritten on every poll until a session profile exists.
                if (!TarkovApplication.Exist(out var app) || app?.Session?.Profile == null)
                {
                    WriteStatus("waiting-for-profile", null);
                    return;
                }

                var snapshot = BuildSnapshot(app.Session.Profile);
                // Serialized without the envelope so the timestamp never counts as a change.
                var stableJson = JsonConvert.SerializeObject(snapshot);
                var changed = !string.Equals(_lastStableProfileJson, stableJson, StringComparison.Ordinal);
                // On the first call _lastWriteUtc is MinValue, so the difference is huge and the
                // heartbeat is due.
                var heartbeatDue = (DateTime.UtcNow - _lastWriteUtc).TotalSeconds >= HeartbeatSeconds;

                // For example, with forceWrite false, identical JSON and 12 seconds since the last
                // write, the method returns without touching any file.
                if (!forceWrite && !changed && !heartbeatDue)
                {
                    return;
                }

                var envelope = new ProfileEnvelope
                {
                    SchemaVersion = 1,
                    BridgeVersion = PluginVersion,
                    Source = "eft-runtime",
                    IsSnapshot = true,
                    GeneratedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                    Profile = snapshot
                };

                // Only the indented envelope is written to disk; the compact form serves only for
                // comparison.
                var envelopeJson = JsonConvert.SerializeObject(envelope, Formatting.Indented);
                WriteAtomic(_profilePath, envelopeJson);

                // Keep the change marker independent of the envelope timestamp.
                _lastStableProfileJson = stableJson;
                // Both change markers are updated only after WriteAtomic succeeds. If the write
                // throws, the next poll still sees a change and tries again.
                _lastWriteUtc = DateTime.UtcNow;
                WriteStatus("ready", null);
            }
            catch (Exception exception)
            {
                // The exception message goes into the status file as well as the log, and the
                // change markers keep their old values.
                Logger.LogError($"Profile export failed: {exception}");
                WriteStatus("error", exception.Message);
            }
        }

        /// <summary>
        /// Marks a portrait as pending and starts a new generation, so a capture scheduled for an
        /// earlier request will not clear this one. A blank reason becomes "requested".
        /// </summary>
        private void RequestPortraitRefresh(string reason)
        {
            _portraitRefreshPending = true;
            _portraitRefreshReason = string.IsNullOrWhiteSpace(reason) ? "requested" : reason;
            _portraitRefreshRequestedAt = Time.realtimeSinceStartup;
            _portraitRefreshGeneration++;
            _hasLoggedMainMenuReady = false;
        }

        private void TrySchedulePendingPortraitCapture()
        {
            // Skips while a capture coroutine is still queued, so two end-of-frame captures never
            // overlap.
            if (_portraitCaptureInProgress || string.IsNullOrWhiteSpace(_portraitPath))
            {
                return;
            }

            try
            {
                // Re-checks the session and the raid world because the scheduler is reached only
                // from Update's poll, and the state can change between polls.
                if (!TarkovApplication.Exist(out var app) || app?.Session?.Profile == null || IsGameplayWorldLoaded())
                {
                    return;
                }

                var profileSnapshot = BuildSnapshot(app.Session.Profile);
                var portraitSignature = BuildPortraitSignature(profileSnapshot);
                // The generation and reason are copied now, so the coroutine can tell after the
                // frame whether a newer request or a raid replaced this one.
                var refreshGeneration = _portraitRefreshGeneration;
                var refreshReason = _portraitRefreshReason;

                // Set before StartCoroutine so the flag is already on if the coroutine's first
                // step runs later in the frame.
                _portraitCaptureInProgress = true;
                StartCoroutine(CapturePendingPortraitAtEndOfFrame(portraitSignature, refreshGeneration, refreshReason));
            }
            catch (Exception exception)
            {
                // If BuildSnapshot or StartCoroutine throws, the flag is released here because no
                // coroutine will clear it, and the next poll tries again.
                _portraitCaptureInProgress = false;
                Logger.LogDebug($"Portrait readiness poll could not schedule a capture yet: {exception.Message}");
            }
        }

        private IEnumerator CapturePendingPortraitAtEndOfFrame(string portraitSignature, int refreshGeneration, string refreshReason)
        {
            // Waits until the frame's rendering is done before rendering the extra passes and
            // reading pixels back.
            yield return new WaitForEndOfFrame();

            try
            {
                // Any state change during the wait cancels this attempt. Examples are a newer
                // request, a raid load, the inventory screen opening or the main menu going away.
                // The pending flag stays set, so a later poll schedules again.
                if (refreshGeneration != _portraitRefreshGeneration
                    || IsGameplayWorldLoaded()
                    || IsCharacterScreenActive()
                    || !IsMainMenuActive())
                {
                    yield break;
                }

                // Seconds since the request was made, never negative, used only in log text.
                var elapsedSeconds = Mathf.Max(0f, Time.realtimeSinceStartup - _portraitRefreshRequestedAt);
                var captureCompleted = TryCaptureTransparentPortraitFrame(portraitSignature, elapsedSeconds);
                // A capture that succeeds only clears the pending flag when it still belongs to
                // the current generation; otherwise the newer request stays pending.
                if (captureCompleted && refreshGeneration == _portraitRefreshGeneration)
                {
                    Logger.LogInfo($"EVRIVO PMC portrait readiness request completed for {refreshReason}.");
                    _portraitRefreshPending = false;
                    _hasLoggedMainMenuReady = false;
                }
            }
            finally
            {
                // Runs on every exit path, including yield break and exceptions, so scheduling is
                // never blocked for good.
                _portraitCaptureInProgress = false;
            }
        }

        /// <summary>
        /// Renders the chosen menu camera into an off-screen colour texture, then renders only the
        /// body's renderers through a copy of that camera to get a mask. It takes the mask's alpha
        /// for the colour pixels, crops to head and shoulders, scales to TargetPortraitSize and
        /// saves a PNG. It returns true only after the file is written; the finally block restores
        /// every changed state and frees every temporary object.
        /// </summary>
        private bool TryCaptureTransparentPortraitFrame(string portraitSignature, float stabilizationSeconds)
        {
            GameObject maskCameraObject = null;
            RenderTexture colorTexture = null;
            RenderTexture maskTexture = null;
            Texture2D colorPixels = null;
            Texture2D maskPixels = null;
            Texture2D alphaTexture = null;
            Texture2D croppedTexture = null;
            Texture2D resizedTexture = null;
            // Saved so the finally block can restore whatever render target was active before the
            // ReadPixels calls.
            var previousActiveTexture = RenderTexture.active;
            Dictionary<GameObject, int> originalLayers = null;

            try
            {
                if (!TarkovApplication.Exist(out var app) || app == null || IsGameplayWorldLoaded())
                {
                    return false;
                }

                // A minimised window can report a zero-sized screen; capture waits for a later
                // poll in that case.
                if (Screen.width <= 0 || Screen.height <= 0)
                {
                    return false;
                }

                // The body's world bounds are used next to choose the camera that sees it best.
                if (!TryFindMenuPlayerBody(out _, out var playerRenderers, out var playerBounds))
                {
                    Logger.LogDebug($"Transparent PMC portrait pass at {stabilizationSeconds:0}s: active menu PlayerBody was not found yet.");
                    return false;
                }

                var sourceCamera = FindBestSourceCamera(playerBounds);
                if (sourceCamera == null)
                {
                    Logger.LogDebug($"Transparent PMC portrait pass at {stabilizationSeconds:0}s: no camera could see the menu PMC.");
                    return false;
                }

                // The render size follows the source camera's own size, capped, so the frame
                // matches what that camera normally shows.
                CalculateSourceCameraRenderSize(sourceCamera, out var renderWidth, out var renderHeight);
                // The camera's target, viewport and aspect are changed for the colour pass and
                // must be put back before the game renders it again.
                var originalTargetTexture = sourceCamera.targetTexture;
                var originalRect = sourceCamera.rect;
                var originalAspect = sourceCamera.aspect;

                try
                {
                    // Temporary textures come from Unity's pool and must be returned with
                    // ReleaseTemporary, as done in the outer finally. Single sampling matches the
                    // mask texture created below.
                    colorTexture = RenderTexture.GetTemporary(renderWidth, renderHeight, 24, RenderTextureFormat.ARGB32);
                    colorTexture.antiAliasing = 1;
                    sourceCamera.targetTexture = colorTexture;
                    // A full-viewport rect fills the whole texture even when the camera normally
                    // draws into part of the screen, and the aspect is set to the texture's.
                    sourceCamera.rect = new Rect(0f, 0f, 1f, 1f);
                    sourceCamera.aspect = renderWidth / (float)renderHeight;
                    sourceCamera.Render();

                    // ReadPixels copies from RenderTexture.active, so the colour texture must be
                    // bound before the read.
                    RenderTexture.active = colorTexture;
                    colorPixels = new Texture2D(renderWidth, renderHeight, TextureFormat.RGBA32, false);
                    colorPixels.ReadPixels(new Rect(0f, 0f, renderWidth, renderHeight), 0, 0, false);
                    colorPixels.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                }
                finally
                {
                    // Restore the source camera before the alpha pass.
                    sourceCamera.targetTexture = originalTargetTexture;
                    sourceCamera.rect = originalRect;
                    sourceCamera.aspect = originalAspect;
                }

                // The body is moved to a layer that no other active renderer uses, so a camera
                // that culls everything but that layer draws only the body.
                var silhouetteLayer = FindUnusedRenderLayer(playerRenderers);
                // For example, layer 27 gives a mask of 134217728. Layer 31 sets the sign bit,
                // which is still the right bit for a culling mask.
                var silhouetteMask = 1 << silhouetteLayer;

                // Each GameObject's layer is recorded once, before it changes. Without the
                // ContainsKey check, a second renderer on the same object would record the
                // silhouette layer as its original.
                originalLayers = new Dictionary<GameObject, int>();
                foreach (var renderer in playerRenderers)
                {
                    if (renderer == null || renderer.gameObject == null)
                    {
                        continue;
                    }

                    var rendererObject = renderer.gameObject;
                    if (!originalLayers.ContainsKey(rendererObject))
                    {
                        originalLayers[rendererObject] = rendererObject.layer;
                        rendererObject.layer = silhouetteLayer;
                    }
                }

                // HideAndDontSave keeps the helper camera out of the hierarchy and out of saved
                // scenes; the outer finally destroys it.
                maskCameraObject = new GameObject("EVRIVO PMC Alpha Mask Camera");
                maskCameraObject.hideFlags = HideFlags.HideAndDontSave;

                var maskCamera = maskCameraObject.AddComponent<Camera>();
                // CopyFrom takes over the source camera's settings, and disabling the copy means
                // it renders only on the explicit Render call below.
                maskCamera.CopyFrom(sourceCamera);
                maskCamera.enabled = false;
                maskCamera.transform.position = sourceCamera.transform.position;
                maskCamera.transform.rotation = sourceCamera.transform.rotation;
                // Culling only the silhouette layer and clearing to transparent black leaves alpha
                // at zero wherever the body is not drawn.
                maskCamera.cullingMask = silhouetteMask;
                maskCamera.clearFlags = CameraClearFlags.SolidColor;
                maskCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                // HDR and MSAA are turned off so the mask renders straight into the plain ARGB32
                // target without multisampling.
                maskCamera.allowHDR = false;
                maskCamera.allowMSAA = false;
                maskCamera.rect = new Rect(0f, 0f, 1f, 1f);
                maskCamera.aspect = renderWidth / (float)renderHeight;
                // Copying the projection makes both passes use the same frustum; the render size
                // already keeps the source's width-to-height ratio apart from rounding.
                maskCamera.projectionMatrix = sourceCamera.projectionMatrix;

                // Same size and format as the colour texture, which is what lets ApplyAlphaMask
                // pair pixels by position.
                maskTexture = RenderTexture.GetTemporary(renderWidth, renderHeight, 24, RenderTextureFormat.ARGB32);
                maskTexture.antiAliasing = 1;
                maskCamera.targetTexture = maskTexture;
                maskCamera.Render();

                RenderTexture.active = maskTexture;
                maskPixels = new Texture2D(renderWidth, renderHeight, TextureFormat.RGBA32, false);
                maskPixels.ReadPixels(new Rect(0f, 0f, renderWidth, renderHeight), 0, 0, false);
                maskPixels.Apply(updateMipmaps: false, makeNoLongerReadable: false);

                // An empty mask means the body was culled or left the frame; returning false keeps
                // the request pending for the next poll.
                if (!HasVisibleAlpha(maskPixels))
                {
                    Logger.LogDebug($"Transparent PMC portrait pass at {stabilizationSeconds:0}s produced no visible PlayerBody alpha mask.");
                    return false;
                }

                // The color pass and mask pass are rendered by the same camera parameters
                // at the same target resolution, so alpha can be copied pixel for pixel.
                alphaTexture = ApplyAlphaMask(colorPixels, maskPixels);
                // Fails when no pixel's alpha rises above the bounds threshold. This can happen
                // even after HasVisibleAlpha passed, because that check samples with a lower
                // threshold.
                if (!TryGetAlphaBounds(alphaTexture, out var minX, out var minY, out var maxX, out var maxY))
                {
                    Logger.LogDebug($"Transparent PMC portrait pass at {stabilizationSeconds:0}s could not determine visible PMC bounds.");
                    return false;
                }

                // The crop is a square around the head and upper torso; see CalculateUpperBodyCrop
                // for a worked example.
                var cropRect = CalculateUpperBodyCrop(alphaTexture, minX, minY, maxX, maxY, renderWidth, renderHeight);
                croppedTexture = CropTexture(alphaTexture, cropRect);
                // Scales the crop, whatever its size, to a fixed square, for example 502x502 to
                // 512x512.
                resizedTexture = ResizeTexture(croppedTexture, TargetPortraitSize, TargetPortraitSize);
                var pngBytes = resizedTexture.EncodeToPNG();
                // Written atomically, so a reader never sees a half-written PNG.
                WriteAtomic(_portraitPath, pngBytes);
                _lastPortraitSignature = portraitSignature;
                Logger.LogInfo($"Transparent PMC portrait refreshed after {stabilizationSeconds:0}s using aligned source-camera RGB plus PlayerBody alpha masking ({sourceCamera.name}, {renderWidth}x{renderHeight}).");
                return true;
            }
            catch (Exception exception)
            {
                // Any failure reports false; the pending request remains and is retried on the
                // next poll.
                Logger.LogWarning($"Transparent PMC portrait capture failed after {stabilizationSeconds:0}s stabilization pass: {exception.Message}");
                return false;
            }
            finally
            {
                // Restored in this order whatever happened: the active render target, the renderer
                // layers, then the temporary camera and textures. This leaves the menu scene as it
                // was.
                RenderTexture.active = previousActiveTexture;
                // Objects destroyed during the capture compare equal to null under Unity's rules
                // and are skipped.
                if (originalLayers != null)
                {
                    foreach (var originalLayer in originalLayers)
                    {
                        if (originalLayer.Key != null)
                        {
                            originalLayer.Key.layer = originalLayer.Value;
                        }
                    }
                }

                if (maskCameraObject != null)
                {
                    UnityEngine.Object.Destroy(maskCameraObject);
                }

                // Pooled render textures go back to the pool rather than being destroyed.
                if (colorTexture != null)
                {
                    RenderTexture.ReleaseTemporary(colorTexture);
                }

                if (maskTexture != null)
                {
                    RenderTexture.ReleaseTemporary(maskTexture);
                }

                // Texture2D objects created here are not collected on their own, so each is
                // destroyed explicitly.
                if (colorPixels != null)
                {
                    UnityEngine.Object.Destroy(colorPixels);
                }

                if (maskPixels != null)
                {
                    UnityEngine.Object.Destroy(maskPixels);
                }

                if (alphaTexture != null)
                {
                    UnityEngine.Object.Destroy(alphaTexture);
                }

                if (croppedTexture != null)
                {
                    UnityEngine.Object.Destroy(croppedTexture);
                }

                if (resizedTexture != null)
                {
                    UnityEngine.Object.Destroy(resizedTexture);
                }
            }
        }

        /// <summary>
        /// Takes the source size from the camera's target texture, then from the camera's pixel
        /// size, then from the screen with a floor of 64. It then scales both sides by one factor
        /// so the result fits within 1920x1080, never scaling up, and keeps each side at least 64.
        /// </summary>
        private static void CalculateSourceCameraRenderSize(Camera sourceCamera, out int renderWidth, out int renderHeight)
        {
            var sourceWidth = 0;
            var sourceHeight = 0;
            if (sourceCamera != null && sourceCamera.targetTexture != null)
            {
                sourceWidth = sourceCamera.targetTexture.width;
                sourceHeight = sourceCamera.targetTexture.height;
            }

            // A camera that renders to the screen has no target texture, so its pixel rect gives
            // the size.
            if (sourceWidth <= 0 || sourceHeight <= 0)
            {
                sourceWidth = sourceCamera != null ? sourceCamera.pixelWidth : Screen.width;
                sourceHeight = sourceCamera != null ? sourceCamera.pixelHeight : Screen.height;
            }

            if (sourceWidth <= 0 || sourceHeight <= 0)
            {
                sourceWidth = Mathf.Max(64, Screen.width);
                sourceHeight = Mathf.Max(64, Screen.height);
            }

            // For example, 2560x1440 gives a factor of min(0.75, 0.75) = 0.75 and renders at
            // 1920x1080. For 3440x1440 the factor is min(0.558, 0.75), giving 1920x804, while
            // 1280x720 keeps its size at factor 1.
            var scale = Mathf.Min(
                1.0f,
                Mathf.Min(
                    MaxTransparentRenderWidth / (float)Mathf.Max(1, sourceWidth),
                    MaxTransparentRenderHeight / (float)Mathf.Max(1, sourceHeight)));

            // Mathf.Max(1, ...) above avoids division by zero, and the floor of 64 here keeps the
            // texture usable for very small sources.
            renderWidth = Mathf.Max(64, Mathf.RoundToInt(sourceWidth * scale));
            renderHeight = Mathf.Max(64, Mathf.RoundToInt(sourceHeight * scale));
        }

        /// <summary>
        /// Builds a new texture from the colour pass's RGB and the mask pass's alpha, over the area
        /// where the two overlap. The caller owns the result and must destroy it.
        /// </summary>
        private static Texture2D ApplyAlphaMask(Texture2D colorSource, Texture2D maskSource)
        {
            var width = Mathf.Min(colorSource.width, maskSource.width);
            var height = Mathf.Min(colorSource.height, maskSource.height);
            var colorPixels = colorSource.GetPixels32();
            var maskPixels = maskSource.GetPixels32();
            // Each input is indexed with its own width as stride, so the pixel pairing stays
            // correct even when the two sizes differ.
            var outputPixels = new Color32[width * height];
            var colorSourceWidth = colorSource.width;
            var maskSourceWidth = maskSource.width;

            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    var colorPixel = colorPixels[y * colorSourceWidth + x];
                    var maskPixel = maskPixels[y * maskSourceWidth + x];
                    // Alpha comes from the mask pass alone; the colour pass's own alpha is
                    // dropped.
                    colorPixel.a = maskPixel.a;
                    outputPixels[y * width + x] = colorPixel;
                }
            }

            // RGBA32 keeps the alpha channel through the crop, resize and PNG encoding.
            var output = new Texture2D(width, height, TextureFormat.RGBA32, false);
            output.SetPixels32(outputPixels);
            output.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return output;
        }

        private static bool TryGetAlphaBounds(Texture2D texture, out int minX, out int minY, out int maxX, out int maxY)
        {
            // Start values are impossible on purpose: with no qualifying pixel, maxX stays -1,
            // which is below minX, and the method returns false.
            minX = texture.width;
            minY = texture.height;
            maxX = -1;
            maxY = -1;

            var pixels = texture.GetPixels32();
            var width = texture.width;
            var height = texture.height;
            // Alpha of 12 or less counts as empty, so faint edge pixels do not widen the bounds.
            const byte alphaThreshold = 12;

            for (var y = 0; y < height; y++)
            {
                var rowOffset = y * width;
                for (var x = 0; x < width; x++)
                {
                    if (pixels[rowOffset + x].a <= alphaThreshold)
                    {
                        continue;
                    }

                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }

            // Rows run bottom to top in GetPixels32, so minY is the lowest visible row and maxY
            // the top of the head.
            return maxX >= minX && maxY >= minY;
        }

        private static RectInt CalculateUpperBodyCrop(Texture2D texture, int minX, int minY, int maxX, int maxY, int textureWidth, int textureHeight)
        {
            // The floor of 1 keeps the height positive. Example: minY=100 and maxY=900 give 801, a
            // desired height of 464.58, and a scan band from row 435 up to 900.
            var personHeight = Mathf.Max(1f, maxY - minY + 1f);

            // Keep the whole helmet and the visible upper torso. In Unity textures, minY is the
            // bottom edge, so "upper" means measuring up toward maxY (the top of the silhouette).
            var desiredHeight = personHeight * 0.58f;
            // The band is clamped to the texture so the region scan reads only valid rows.
            var lowerScanBound = Mathf.Clamp(Mathf.RoundToInt(maxY - desiredHeight), 0, textureHeight - 1);
            var upperScanBound = Mathf.Clamp(maxY, 0, textureHeight - 1);

            // The full silhouette width by default, replaced by the width within the upper scan
            // band when one is found.
            var shoulderWidth = maxX - minX + 1f;
            // Only the horizontal extent of the band matters here; its vertical bounds are thrown
            // away.
            if (TryGetAlphaBoundsInRegion(texture, lowerScanBound, upperScanBound, out var shoulderMinX, out _, out var shoulderMaxX, out _))
            {
                shoulderWidth = Mathf.Max(1f, shoulderMaxX - shoulderMinX + 1f);
                minX = shoulderMinX;
                maxX = shoulderMaxX;
            }

            // The square side is the larger of 108% of the band height and 112% of the band width.
            // With a band 221 pixels wide, max(501.75, 247.52) gives 501.75.
            var cropSize = Mathf.Max(desiredHeight * 1.08f, shoulderWidth * 1.12f);
            // The cap keeps the square inside the smaller texture dimension; the 64 floor is safe
            // because render sizes are at least 64.
            cropSize = Mathf.Clamp(cropSize, 64f, Mathf.Min(textureWidth, textureHeight));

            // With band edges at 850 and 1070 the centre is 960. With maxY=900, centreY =
            // min(1079, 920.03) - 250.88 = 669.15.
            var centerX = (minX + maxX) * 0.5f;
            // The top edge sits 2.5% of the person height above the head, capped at the texture
            // top; the centre lies half a cropSize below that.
            var centerY = Mathf.Min(textureHeight - 1f, maxY + personHeight * 0.025f) - cropSize * 0.5f;

            // Continuing the example on a 1920x1080 render, size 502 gives x = 709 and y =
            // round(418.15) = 418. The square then ends at row 920, just above the head.
            var size = Mathf.RoundToInt(cropSize);
            // Each corner is clamped so the square stays inside the texture; Mathf.Max(0, ...)
            // stops the clamp range turning negative when size equals a dimension.
            var x = Mathf.RoundToInt(Mathf.Clamp(centerX - size * 0.5f, 0f, Mathf.Max(0f, textureWidth - size)));
            var y = Mathf.RoundToInt(Mathf.Clamp(centerY - size * 0.5f, 0f, Mathf.Max(0f, textureHeight - size)));
            return new RectInt(x, y, size, size);
        }

        /// <summary>
        /// Works like TryGetAlphaBounds but scans only rows minRegionY to maxRegionY. The limits
        /// are clamped to the texture and swapped if given in reverse.
        /// </summary>
        private static bool TryGetAlphaBoundsInRegion(Texture2D texture, int minRegionY, int maxRegionY, out int minX, out int minY, out int maxX, out int maxY)
        {
            minX = texture.width;
            minY = texture.height;
            maxX = -1;
            maxY = -1;

            var pixels = texture.GetPixels32();
            var width = texture.width;
            var height = texture.height;
            // Clamping keeps the row offsets inside the pixel array even when the caller passes a
            // band outside the texture.
            var regionMin = Mathf.Clamp(minRegionY, 0, height - 1);
            var regionMax = Mathf.Clamp(maxRegionY, 0, height - 1);
            if (regionMax < regionMin)
            {
                var swap = regionMin;
                regionMin = regionMax;
                regionMax = swap;
            }

            const byte alphaThreshold = 12;

            for (var y = regionMin; y <= regionMax; y++)
            {
                var rowOffset = y * width;
                for (var x = 0; x < width; x++)
                {
                    if (pixels[rowOffset + x].a <= alphaThreshold)
                    {
                        continue;
                    }

                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }

            return maxX >= minX && maxY >= minY;
        }

        private static Texture2D CropTexture(Texture2D source, RectInt crop)
        {
            // Clamps the rectangle into the source so GetPixels never reads out of range. For
            // example, x=1500 with width 502 on a 1920-wide source moves to x=1418.
            var width = Mathf.Clamp(crop.width, 1, source.width);
            var height = Mathf.Clamp(crop.height, 1, source.height);
            var x = Mathf.Clamp(crop.x, 0, source.width - width);
            var y = Mathf.Clamp(crop.y, 0, source.height - height);
            // GetPixels returns floating-point colours, which SetPixels writes unchanged into the
            // new texture; the caller must destroy the result.
            var pixels = source.GetPixels(x, y, width, height);
            var cropped = new Texture2D(width, height, TextureFormat.RGBA32, false);
            cropped.SetPixels(pixels);
            cropped.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return cropped;
        }

        private static void CreatePortraitPointLight(Transform parent, string name, Vector3 position, Vector3 target, int cullingMask, float intensity)
        {
            var lightObject = new GameObject("EVRIVO Portrait " + name + " Light");
            lightObject.hideFlags = HideFlags.HideAndDontSave;
            lightObject.transform.SetParent(parent, false);
            lightObject.transform.position = position;
            lightObject.transform.rotation = Quaternion.LookRotation(target - position, Vector3.up);

            var light = lightObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Color.white;
            light.intensity = intensity;
            light.range = 8.0f;
            light.shadows = LightShadows.None;
            light.cullingMask = cullingMask;
            light.renderMode = LightRenderMode.ForcePixel;
        }

        private void TryCaptureScreenPortraitFrame(string portraitSignature, float stabilizationSeconds)
        {
            Texture2D rawScreenshot = null;
            Texture2D resizedScreenshot = null;

            try
            {
                if (Screen.width <= 0 || Screen.height <= 0)
                {
                    return;
                }

                var cropRect = CalculatePortraitRect(Screen.width, Screen.height);
                if (cropRect.width < 4 || cropRect.height < 4)
                {
                    return;
                }

                rawScreenshot = new Texture2D((int)cropRect.width, (int)cropRect.height, TextureFormat.RGBA32, false);
                rawScreenshot.ReadPixels(cropRect, 0, 0, false);
                rawScreenshot.Apply(updateMipmaps: false, makeNoLongerReadable: false);

                resizedScreenshot = ResizeTexture(rawScreenshot, TargetPortraitSize, TargetPortraitSize);
                var pngBytes = resizedScreenshot.EncodeToPNG();
                WriteAtomic(_portraitPath, pngBytes);
                _lastPortraitSignature = portraitSignature;
                Logger.LogWarning($"PMC portrait used screen-crop compatibility fallback after {stabilizationSeconds:0}s stabilization pass; background will remain visible.");
            }
            catch (Exception exception)
            {
                Logger.LogError($"Portrait screen-crop fallback failed after {stabilizationSeconds:0}s stabilization pass: {exception}");
            }
            finally
            {
                if (rawScreenshot != null)
                {
                    UnityEngine.Object.Destroy(rawScreenshot);
                }

                if (resizedScreenshot != null)
                {
                    UnityEngine.Object.Destroy(resizedScreenshot);
                }
            }
        }

        /// <summary>
        /// Searches all loaded MonoBehaviours for active objects whose type is named PlayerBody and
        /// collects each one's enabled, active renderers and their combined world bounds. It keeps
        /// the highest scorer, returning true only when that body has at least one renderer.
        /// </summary>
        private static bool TryFindMenuPlayerBody(out MonoBehaviour playerBody, out Renderer[] playerRenderers, out Bounds playerBounds)
        {
            playerBody = null;
            playerRenderers = Array.Empty<Renderer>();
            playerBounds = default;

            var bestScore = int.MinValue;
            // FindObjectsOfTypeAll also returns inactive objects and assets, which is why the
            // activeInHierarchy filter below is needed.
            var behaviours = Resources.FindObjectsOfTypeAll<MonoBehaviour>();
            foreach (var behaviour in behaviours)
            {
                if (behaviour == null || behaviour.gameObject == null || !behaviour.gameObject.activeInHierarchy)
                {
                    continue;
                }

                // Matching the short name as well as EFT.PlayerBody also accepts a PlayerBody type
                // from another namespace.
                var type = behaviour.GetType();
                var fullName = type.FullName ?? string.Empty;
                var isPlayerBody = string.Equals(fullName, "EFT.PlayerBody", StringComparison.Ordinal)
                    || string.Equals(type.Name, "PlayerBody", StringComparison.Ordinal);
                if (!isPlayerBody)
                {
                    continue;
                }

                // Children are searched including inactive ones, then filtered, so only renderers
                // that would actually draw remain.
                var renderers = behaviour.GetComponentsInChildren<Renderer>(true)
                    .Where(renderer => renderer != null && renderer.enabled && renderer.gameObject.activeInHierarchy)
                    .ToArray();
                if (renderers.Length == 0)
                {
                    continue;
                }

                // Encapsulate grows the first renderer's world box to cover every other renderer,
                // giving one box for the whole body.
                var bounds = renderers[0].bounds;
                for (var i = 1; i < renderers.Length; i++)
                {
                    bounds.Encapsulate(renderers[i].bounds);
                }

                // Counts enabled cameras that have the body's centre in front of them and inside
                // the viewport widened by 25% on each side.
                var visibilityScore = 0;
                foreach (var camera in Camera.allCameras)
                {
                    if (camera == null || !camera.enabled || !camera.gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    var viewport = camera.WorldToViewportPoint(bounds.center);
                    if (viewport.z > 0f && viewport.x > -0.25f && viewport.x < 1.25f && viewport.y > -0.25f && viewport.y < 1.25f)
                    {
                        visibilityScore++;
                    }
                }

                // Each camera that sees the body is worth ten renderers. For example, 12 renderers
                // seen by two cameras score 320, beating 25 renderers seen by none at 250.
                var score = renderers.Length * 10 + visibilityScore * 100;
                // The strict comparison keeps the first body found when two tie.
                if (score > bestScore)
                {
                    bestScore = score;
                    playerBody = behaviour;
                    playerRenderers = renderers;
                    playerBounds = bounds;
                }
            }

            return playerBody != null && playerRenderers.Length > 0;
        }

        /// <summary>
        /// Scores each enabled camera that has the body's centre in front of it and within the
        /// widened viewport. The score favours a centred view, adds a little for depth and a
        /// 5-point bonus for Camera.main. Camera.main is the fallback when no camera qualifies, and
        /// it can be null, which the caller checks.
        /// </summary>
        private static Camera FindBestSourceCamera(Bounds playerBounds)
        {
            Camera best = null;
            var bestScore = float.MinValue;

            foreach (var camera in Camera.allCameras)
            {
                if (camera == null || !camera.enabled || camera.gameObject == null || !camera.gameObject.activeInHierarchy)
                {
                    continue;
                }

                var viewport = camera.WorldToViewportPoint(playerBounds.center);
                if (viewport.z <= 0f || viewport.x < -0.25f || viewport.x > 1.25f || viewport.y < -0.25f || viewport.y > 1.25f)
                {
                    continue;
                }

                // Manhattan distance from the viewport centre. For example, a point at (0.8, 0.4)
                // is 0.4 away and scores 80, against 100 when exactly centred.
                var centerOffset = Mathf.Abs(viewport.x - 0.5f) + Mathf.Abs(viewport.y - 0.5f);
                var score = 100f - centerOffset * 50f;
                // Depth is weighted so lightly that it only breaks near-ties; the main-camera
                // bonus of 5 equals a centre offset of 0.1.
                score += camera.depth * 0.01f;

                // Slight preference for the main camera.
                if (camera == Camera.main)
                {
                    score += 5f;
                }

                if (score > bestScore)
                {
                    bestScore = score;
                    best = camera;
                }
            }

            return best ?? Camera.main;
        }

        /// <summary>
        /// Collects the layers of every active renderer, the body's own included, and returns the
        /// highest layer from 31 down to 24 that none of them uses. If all eight are taken it still
        /// returns 31.
        /// </summary>
        private static int FindUnusedRenderLayer(IEnumerable<Renderer> playerRenderers)
        {
            var usedLayers = new HashSet<int>();
            // Inactive renderers are skipped because they cannot appear in the mask pass whatever
            // their layer.
            var allRenderers = Resources.FindObjectsOfTypeAll<Renderer>();
            foreach (var renderer in allRenderers)
            {
                if (renderer == null || renderer.gameObject == null || !renderer.gameObject.activeInHierarchy)
                {
                    continue;
                }

                usedLayers.Add(renderer.gameObject.layer);
            }

            for (var layer = 31; layer >= 24; layer--)
            {
                if (!usedLayers.Contains(layer))
                {
                    return layer;
                }
            }

            return 31;
        }

        /// <summary>
        /// Samples about 4096 evenly spaced pixels and reports true at the first with alpha above
        /// 8; null or empty input gives false.
        /// </summary>
        private static bool HasVisibleAlpha(Texture2D texture)
        {
            if (texture == null)
            {
                return false;
            }

            var pixels = texture.GetPixels32();
            if (pixels == null || pixels.Length == 0)
            {
                return false;
            }

            // For example, 1920x1080 has 2,073,600 pixels, so the stride is 506 and roughly 4098
            // pixels are checked instead of every one.
            var stride = Mathf.Max(1, pixels.Length / 4096);
            for (var i = 0; i < pixels.Length; i += stride)
            {
                if (pixels[i].a > 8)
                {
                    return true;
                }
            }

            return false;
        }

        private static Rect CalculatePortraitRect(int screenWidth, int screenHeight)
        {
            var squareSize = Mathf.Max(320, Mathf.RoundToInt(Mathf.Min(
                screenWidth * PortraitCaptureWidthFraction,
                screenHeight * PortraitCaptureHeightFraction)));
            squareSize = Mathf.Min(squareSize, Mathf.Min(screenWidth, screenHeight));

            var centerX = screenWidth * PortraitCenterXFraction;
            var centerY = screenHeight * PortraitCenterYFraction;
            var x = Mathf.Clamp(centerX - squareSize * 0.5f, 0f, Mathf.Max(0f, screenWidth - squareSize));
            var y = Mathf.Clamp(centerY - squareSize * 0.5f, 0f, Mathf.Max(0f, screenHeight - squareSize));
            return new Rect(x, y, squareSize, squareSize);
        }

        /// <summary>
        /// Scales the source by blitting it into a temporary render texture of the target size and
        /// reading that back. The caller owns the returned texture; the active target is restored
        /// and the temporary released even if the read throws.
        /// </summary>
        private static Texture2D ResizeTexture(Texture2D source, int width, int height)
        {
            var previousActive = RenderTexture.active;
            var temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            try
            {
                // Blit takes care of the scaling; ReadPixels then reads from the newly activated
                // temporary target.
                Graphics.Blit(source, temporary);
                RenderTexture.active = temporary;

                var resized = new Texture2D(width, height, TextureFormat.RGBA32, false);
                resized.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                resized.Apply(updateMipmaps: false, makeNoLongerReadable: false);
                return resized;
            }
            finally
            {
                RenderTexture.active = previousActive;
                RenderTexture.ReleaseTemporary(temporary);
            }
        }

        /// <summary>
        /// Joins profile id, nickname, side, selected member category and sorted customization into
        /// one string, so two calls give the same text only when those values match. Example:
        /// "p1|Name|SideA|CatB|body=a;head=b"; a null snapshot gives an empty string.
        /// </summary>
        private static string BuildPortraitSignature(ProfileSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return string.Empty;
            }

            // Sorting by key, case-insensitively, makes the text independent of dictionary
            // enumeration order.
            var customizationSignature = snapshot.Customization == null
                ? string.Empty
                : string.Join(
                    ";",
                    snapshot.Customization
                        .OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase)
                        .Select(kv => kv.Key + "=" + kv.Value));

            return string.Join("|", new[]
            {
                snapshot.ProfileId ?? string.Empty,
                snapshot.Nickname ?? string.Empty,
                snapshot.Side ?? string.Empty,
                snapshot.SelectedMemberCategory ?? string.Empty,
                customizationSignature
            });
        }

        /// <summary>
        /// True when the game's main menu screen object is active in the scene.
        /// </summary>
        private static bool IsMainMenuActive()
        {
            return IsUnityScreenTypeActive("EFT.UI.MenuScreen");
        }

        private static bool IsCharacterScreenActive()
        {
            // EFT's character screen is backed by InventoryScreen.
            return IsUnityScreenTypeActive("EFT.UI.InventoryScreen");
        }

        /// <summary>
        /// Resolves the screen type by name from the assembly that defines EFT.Profile. It then
        /// finds a live instance with FindObjectOfType, which skips inactive objects, and treats a
        /// missing type or any lookup exception as not active.
        /// </summary>
        private static bool IsUnityScreenTypeActive(string fullTypeName)
        {
            try
            {
                var screenType = typeof(EFT.Profile).Assembly.GetType(fullTypeName, throwOnError: false);
                if (screenType == null)
                {
                    return false;
                }

                var screen = UnityEngine.Object.FindObjectOfType(screenType);
                // A Behaviour also has to be enabled; a plain Component only needs an active
                // GameObject.
                if (screen is Behaviour behaviour)
                {
                    return behaviour.isActiveAndEnabled && behaviour.gameObject != null && behaviour.gameObject.activeInHierarchy;
                }

                if (screen is Component component)
                {
                    return component.gameObject != null && component.gameObject.activeInHierarchy;
                }
            }
            catch
            {
                // Treat lookup failures as an inactive screen.
            }

            return false;
        }

        /// <summary>
        /// A created, non-null GameWorld singleton counts as being in a raid; an exception while
        /// checking is read as not in a raid.
        /// </summary>
        private static bool IsGameplayWorldLoaded()
        {
            try
            {
                return Singleton<GameWorld>.Instantiated && Singleton<GameWorld>.Instance != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies identity and progress fields into a serializable snapshot. AccountId and
        /// Experience are read through reflection and are null when the member is missing. Profile
        /// must be non-null, but a missing Info gives Level 0 and null enum strings.
        /// </summary>
        private static ProfileSnapshot BuildSnapshot(Profile profile)
        {
            return new ProfileSnapshot
            {
                ProfileId = SafeString(profile.ProfileId),
                AccountId = ReadStringMember(profile, "AccountId"),
                Nickname = SafeString(profile.Nickname),
                Level = profile.Info?.Level ?? 0,
                Experience = ReadLongMember(profile.Info, "Experience"),
                Side = profile.Info?.Side.ToString(),
                GameVersion = profile.Info?.GameVersion.ToString(),
                MemberCategory = profile.Info?.MemberCategory.ToString(),
                SelectedMemberCategory = profile.Info?.SelectedMemberCategory.ToString(),
                Roubles = TryGetRoubleBalance(profile),
                Customization = ReadCustomization(profile)
            };
        }

        /// <summary>
        /// Finds a one-parameter GetAllItemByTemplate method on the inventory by reflection, builds
        /// its argument from RoubleTemplateId, and sums StackObjectsCount over the items it
        /// returns. For example, stacks of 500000 and 250000 give 750000. Null means the lookup
        /// could not be done, unlike 0, which means no stack was counted.
        /// </summary>
        private static long? TryGetRoubleBalance(Profile profile)
        {
            try
            {
                var inventory = profile?.Inventory;
                if (inventory == null)
                {
                    return null;
                }

                var inventoryType = inventory.GetType();
                // The first overload with one parameter is used, whatever that parameter's type.
                var method = inventoryType
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => string.Equals(m.Name, "GetAllItemByTemplate", StringComparison.Ordinal)
                        && m.GetParameters().Length == 1);
                if (method == null)
                {
                    return null;
                }

                var parameterType = method.GetParameters()[0].ParameterType;
                object templateArgument;
                // The template id is passed as a string, or wrapped in the parameter type through
                // its one-string constructor; any other parameter type gives null.
                if (parameterType == typeof(string))
                {
                    templateArgument = RoubleTemplateId;
                }
                else
                {
                    var constructor = parameterType.GetConstructor(new[] { typeof(string) });
                    if (constructor == null)
                    {
                        return null;
                    }

                    templateArgument = constructor.Invoke(new object[] { RoubleTemplateId });
                }

                // A result that is not enumerable is treated as a failed lookup, not as a zero
                // balance.
                if (!(method.Invoke(inventory, new[] { templateArgument }) is IEnumerable items))
                {
                    return null;
                }

                long total = 0L;
                var foundAnyItem = false;
                foreach (var item in items)
                {
                    // Items whose count cannot be read or converted are skipped and add nothing to
                    // the total.
                    var stackCount = ReadLongMember(item, "StackObjectsCount");
                    if (!stackCount.HasValue)
                    {
                        continue;
                    }

                    total += stackCount.Value;
                    foundAnyItem = true;
                }

                return foundAnyItem ? total : 0L;
            }
            catch
            {
                // Any reflection or conversion error becomes null, so one failure never stops the
                // snapshot from being built.
                return null;
            }
        }

        /// <summary>
        /// Reads the profile's Customization member by reflection and copies it as strings when it
        /// is a non-generic IDictionary. Entries with a blank key or value are left out.
        /// </summary>
        private static Dictionary<string, string> ReadCustomization(Profile profile)
        {
            // Keys are case-insensitive, so two keys differing only in case keep the value
            // enumerated last.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var customization = ReadMember(profile, "Customization");
                if (!(customization is IDictionary dictionary))
                {
                    return result;
                }

                foreach (DictionaryEntry entry in dictionary)
                {
                    var key = entry.Key?.ToString();
                    var value = entry.Value?.ToString();
                    if (!string.IsNullOrWhiteSpace(key) && !string.IsNullOrWhiteSpace(value))
                    {
                        result[key] = value;
                    }
                }
            }
            catch
            {
                // Customization is optional; leave empty if unavailable.
            }
            return result;
        }

        /// <summary>
        /// Writes bridge-status.json with the given state and error message. It does nothing before
        /// Awake has set the path and ignores any failure.
        /// </summary>
        private void WriteStatus(string state, string error)
        {
            try
            {
                if (string.IsNullOrEmpty(_statusPath))
                {
                    return;
                }

                var status = new BridgeStatus
                {
                    SchemaVersion = 1,
                    BridgeVersion = PluginVersion,
                    State = state,
                    Error = error,
                    UpdatedAtUtc = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture)
                };
                WriteAtomic(_statusPath, JsonConvert.SerializeObject(status, Formatting.Indented));
            }
            catch
            {
                // Status is diagnostic only.
            }
        }

        /// <summary>
        /// Encodes text as UTF-8 and writes it through the byte overload; null text becomes an
        /// empty file.
        /// </summary>
        private static void WriteAtomic(string destinationPath, string contents)
        {
            WriteAtomic(destinationPath, Encoding.UTF8.GetBytes(contents ?? string.Empty));
        }

        /// <summary>
        /// Writes the bytes to a .tmp file beside the target, then swaps it into place. Readers see
        /// either the old file or the new one, except in the fallback below.
        /// </summary>
        private static void WriteAtomic(string destinationPath, byte[] contents)
        {
            var directory = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var temporaryPath = destinationPath + ".tmp";
            // Overwrites any .tmp left behind by an earlier failed write.
            File.WriteAllBytes(temporaryPath, contents ?? Array.Empty<byte>());

            // File.Replace needs an existing destination, so the first write is a plain move.
            if (File.Exists(destinationPath))
            {
                var backupPath = destinationPath + ".bak";
                try
                {
                    // Replace keeps the old file as .bak during the swap; the backup is deleted
                    // afterwards because it is not used later.
                    File.Replace(temporaryPath, destinationPath, backupPath, ignoreMetadataErrors: true);
                    TryDelete(backupPath);
                }
                catch
                {
                    // If Replace fails, the target is deleted and the temporary file moved in its
                    // place. Should that delete fail quietly, File.Move throws and the exception
                    // reaches the caller's catch.
                    TryDelete(destinationPath);
                    File.Move(temporaryPath, destinationPath);
                }
            }
            else
            {
                File.Move(temporaryPath, destinationPath);
            }
        }

        /// <summary>
        /// Deletes the file if it exists and ignores any failure.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Cleanup failure is harmless.
            }
        }

        /// <summary>
        /// Looks up an instance property, public or not, and otherwise a field with that name. A
        /// null instance or a missing member gives null.
        /// </summary>
        private static object ReadMember(object instance, string memberName)
        {
            if (instance == null)
            {
                return null;
            }

            var type = instance.GetType();
            var property = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null)
            {
                return property.GetValue(instance);
            }

            var field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field?.GetValue(instance);
        }

        /// <summary>
        /// Null when the member is missing or null; otherwise the value's ToString.
        /// </summary>
        private static string ReadStringMember(object instance, string memberName)
        {
            return ReadMember(instance, memberName)?.ToString();
        }

        /// <summary>
        /// Converts any numeric type, or a numeric string read with invariant culture, to long.
        /// Doubles round to the nearest integer, ties to even, so 2.6 gives 3. Missing members and
        /// failed conversions give null.
        /// </summary>
        private static long? ReadLongMember(object instance, string memberName)
        {
            var value = ReadMember(instance, memberName);
            if (value == null)
            {
                return null;
            }

            try
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Turns null into an empty string so the snapshot's identity fields are never null.
        /// </summary>
        private static string SafeString(string value)
        {
            return value ?? string.Empty;
        }
    }
}
