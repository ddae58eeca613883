/*
 * Runs client-side placement of networked objects. BeginPlacement looks up the client prefab for
 * an id, then creates a ghost of it with its colliders disabled and a tint applied. Each frame,
 * Update reads rotation input, moves the ghost to where the camera's center ray meets ground,
 * checks the Placeable bounds box for blockers and swaps the tint to match. Confirming sends the
 * prefab id and the ghost's pose to the server as a TryPlace message and removes the ghost.
 * CancelPlacement restores materials and clears all ghost state. Start and finish each raise both
 * a C# event and a UnityEvent.
 */
namespace Riptide.Demos.Steam.PlayerHosted
{
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.Events;
    using System;

    public class PlacementSystemOnline : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private Camera playerCamera;
        [SerializeField] private NetworkSpawnRegistry registry;
        /// <summary>
        /// Zero is treated as unset: TryConfirmPlacement refuses to send while it is zero.
        /// </summary>
        [SerializeField] private ushort prefabIdToPlace; // keep track of what we’re ghosting

        [Header("Masks (client-side approx)")]
        [SerializeField] private LayerMask groundMask = ~0;    // Ground/Floor only
        [SerializeField] private LayerMask blockingMask = ~0;  // layers that count as “occupied”

        [Header("Tuning")]
        [SerializeField] private float maxRayDistance = 8f;
        [SerializeField] private float rotateSpeedDegPerSec = 180f;
        /// <summary>
        /// Lerp rates are multiplied by Time.deltaTime. At 60 fps with a rate of 12, the yaw closes
        /// about a fifth of the remaining gap each frame.
        /// </summary>
        [SerializeField] private float smoothRotateLerp = 12f;
        [SerializeField] private float surfaceFollowLerp = 20f;

        [Header("Input (PC Defaults)")]
        [SerializeField] private KeyCode placeKey = KeyCode.Mouse0;
        [SerializeField] private KeyCode cancelKey = KeyCode.Escape;
        [SerializeField] private KeyCode rotateStepNegKey = KeyCode.Z;
        [SerializeField] private KeyCode rotateStepPosKey = KeyCode.C;
        [SerializeField] private KeyCode rotateNegKey = KeyCode.Q; // hold
        [SerializeField] private KeyCode rotatePosKey = KeyCode.E; // hold

        [Header("Preview Materials (transparent)")]
        [SerializeField] private Material previewValidMat;
        [SerializeField] private Material previewInvalidMat;

        [SerializeField] private bool alignToSurfaceNormal = false;

        // Current ghost instance (client uses the *client* prefab for visuals)
        private GameObject _preview;

        // Keep a cache to swap materials on all child renderers
        private readonly List<Renderer> _renderers = new List<Renderer>();
        /// <summary>
        /// Kept index-aligned with _renderers so RestoreOriginalMaterials can put each renderer's
        /// own array back.
        /// </summary>
        private readonly List<Material[]> _originalMats = new List<Material[]>();

        // Who we are placing (client ghost)
        private GameObject _clientPrefab;
        private Placeable _placeableDef;

        private bool _isValid;
        private bool _onGround;     // false while the ghost hangs at the fallback pose
        /// <summary>
        /// The target yaw is unbounded and is only wrapped when StepSnap normalizes it. The current
        /// yaw chases it through LerpAngle.
        /// </summary>
        private float _targetYaw;   // degrees
        private float _currentYaw;
        private Vector3 _targetPos;
        private Quaternion _targetRot;

        public event Action OnStartPlacing;
        public event Action OnFinishPlacing;
        public UnityEvent OnStartPlacingEvents;
        public UnityEvent OnFinishPlacingEvents;

        public bool IsPlacing => _preview != null;


        private void Awake()
        {
            if (!playerCamera) playerCamera = Camera.main;
        }

        /// <summary>Server→Client “begin placement” entry point.</summary>
        public void BeginPlacement(ushort prefabId)
        {
            // The id is stored before the lookup, so it stays set even when the registry has no
            // prefab for it.
            prefabIdToPlace = prefabId;               // ← remember it
            if (registry == null || !registry.TryGetClientPrefab(prefabIdToPlace, out var clientPrefab) || clientPrefab == null)
            {
                Debug.LogError($"[PlacementSystemOnline] No client prefab for id {prefabIdToPlace} in registry.");
                return;
            }
            BeginPlacementInternal(clientPrefab);
        }

        /// <summary>Begin with an already-known client prefab.</summary>
        private void BeginPlacementInternal(GameObject clientPrefab)
        {
            // Starting a new placement cancels any current one first, which raises the finish
            // events before the start events.
            if (IsPlacing) CancelPlacement();

            _clientPrefab = clientPrefab;

            _preview = UnityEngine.Object.Instantiate(clientPrefab);
            _preview.name = clientPrefab.name + " (Preview)";
            _preview.layer = LayerMask.NameToLayer("Ignore Raycast");

            // Grab Placeable on (client) root; server/client prefabs must share identical collider + pivot
            _placeableDef = _preview.GetComponent<Placeable>();
            // The bounds BoxCollider drives both the ground offset in UpdateGhostPose and the
            // overlap box in ValidatePlacement, so placement cannot proceed without it.
            if (_placeableDef == null || _placeableDef.boundsCollider == null)
            {
                Debug.LogError("[PlacementSystemOnline] Prefab must have Placeable with a BoxCollider assigned.");
                Destroy(_preview); _preview = null; return;
            }

            // Prepare and cache all renderers for tint/material swap
            var visualsGO = (_placeableDef.visualsRoot != null) ? _placeableDef.visualsRoot.gameObject : _preview;
            CacheRenderers(visualsGO);

            // Start as invalid
            SwapToPreviewMaterials(previewInvalidMat);

            // Disable all colliders on preview
            var previewCols = _preview.GetComponentsInChildren<Collider>();
            // Disabled colliders keep the ghost from blocking its own raycast and overlap checks.
            // ValidatePlacement still skips any hits on the ghost's own children.
            foreach (var c in previewCols) c.enabled = false;

            // Snap yaw to the camera yaw rounded to 90°
            var camY = playerCamera.transform.eulerAngles.y;
            // Initialize both target & currents to the same yaw
            _targetYaw = _currentYaw = Mathf.Round(camY / 90f) * 90f;

            // Initial pose
            UpdateGhostPose(forceSnap: true);
            // Validation and tinting run right after the first pose, so the first frame already
            // shows the correct material.
            ValidatePlacement();
            UpdateGhostMaterials();
            OnStartPlacing?.Invoke();
            OnStartPlacingEvents?.Invoke();
        }

        public void CancelPlacement()
        {
            if (!IsPlacing) return;

            // Original materials are put back before the ghost is destroyed. The caches are then
            // cleared so a later placement starts empty.
            RestoreOriginalMaterials();
            Destroy(_preview);
            _preview = null;
            _clientPrefab = null;
            _placeableDef = null;
            _renderers.Clear();
            _originalMats.Clear();
            OnFinishPlacing?.Invoke();
            OnFinishPlacingEvents?.Invoke();
        }

        /// <summary>Confirm → send TryPlace to server with prefabId + pose.</summary>
        public void ConfirmPlacement()
        {
            TryConfirmPlacement();
        }

        private void Update()
        {
            if (!IsPlacing) return;

            // Order matters. Input changes the target yaw, the pose follows it, validation uses
            // that pose, and the tint shows the result. Step keys applied after this take effect
            // through the next frame's smoothing.
            HandleRotateInput();
            UpdateGhostPose();
            ValidatePlacement();
            UpdateGhostMaterials();

            // Discrete 90° ladder (only when pressed)
            if (Input.GetKeyDown(rotateStepNegKey)) StepSnap(-1);
            if (Input.GetKeyDown(rotateStepPosKey)) StepSnap(1);

            // Cancel is checked before place, so pressing both in one frame cancels and nothing is
            // sent.
            if (Input.GetKeyDown(cancelKey)) { CancelPlacement(); return; }
            if (Input.GetKeyDown(placeKey)) TryConfirmPlacement();
        }

        private void TryConfirmPlacement()
        {
            // Invalid means off ground or overlapping a blocker, as set by the latest
            // ValidatePlacement.
            if (!_isValid) return;

            // We need to send prefabId + pose to server.
            if (prefabIdToPlace == 0)
            {
                Debug.LogWarning("[PlacementSystemOnline] prefabIdToPlace is 0; set it before confirming.");
                return;
            }

            if (!IsClientConnected())
            {
                Debug.LogWarning("[PlacementSystemOnline] Client not connected; cannot send placement.");
                return;
            }

            // Compose message
            var msg = Message.Create(MessageSendMode.Reliable, PlaceClientToServerId.TryPlace);
            // Field order is prefab id, position, rotation; the server handler must read them in
            // this same order.
            msg.AddUShort(prefabIdToPlace);
            msg.AddVector3(_preview.transform.position);     // server may sanity-check distance/bounds
            msg.AddQuaternion(_preview.transform.rotation);  // final pose

            NetworkManager.Singleton.Client.Send(msg);

            // Close the ghost locally; the placed object arrives via the server's spawn
            CancelPlacement();
        }

        private bool IsClientConnected()
        {
            return NetworkManager.Singleton != null
                   && NetworkManager.Singleton.Client != null
                   && NetworkManager.Singleton.Client.IsConnected;
        }

        private void HandleRotateInput()
        {
            float dir = 0f;
            if (Input.GetKey(rotateNegKey)) dir -= 1f;
            if (Input.GetKey(rotatePosKey)) dir += 1f;

            // Scroll wheel
            dir += Input.mouseScrollDelta.y;

            // Held keys give plus or minus 1, and each scroll notch adds its delta, all scaled by
            // speed and frame time. At 180 degrees per second and 60 fps, holding E adds 3 degrees
            // per frame.
            _targetYaw += dir * rotateSpeedDegPerSec * Time.deltaTime;
        }

        private void UpdateGhostPose(bool forceSnap = false)
        {
            // Raycast from screen center (main) with fallback
            Vector3 screenCenter = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f);
            Ray ray = playerCamera.ScreenPointToRay(screenCenter);

            // Trigger colliders are ignored, so only solid ground on groundMask within
            // maxRayDistance counts as a hit.
            if (!Physics.Raycast(ray, out RaycastHit hit, maxRayDistance, groundMask, QueryTriggerInteraction.Ignore))
            {
                // Fallback: forward hold
                Vector3 fallback = ray.origin + ray.direction * Mathf.Min(maxRayDistance, 2.5f);
                // With no hit, the ghost sits 2.5 units along the view ray, or maxRayDistance if
                // that is smaller. It is placed there without smoothing and marked off-ground, so
                // validation fails.
                _targetPos = fallback;
                _targetRot = Quaternion.Euler(0f, _targetYaw, 0f);
                _preview.transform.SetPositionAndRotation(_targetPos, _targetRot);
                _onGround = false;
                return;
            }
            _onGround = true;

            Quaternion yawRot = Quaternion.Euler(0f, _targetYaw, 0f);
            // surfRot uses the target yaw and only orients the bottom offset. The rendered
            // rotation is built separately from the smoothed yaw below.
            Quaternion surfRot = alignToSurfaceNormal ? Quaternion.FromToRotation(Vector3.up, hit.normal) * yawRot : yawRot;

            var bc = _placeableDef.boundsCollider;
            Vector3 localSize = Vector3.Scale(bc.size, _preview.transform.lossyScale);
            Vector3 centerLocal = Vector3.Scale(bc.center, _preview.transform.lossyScale);
            // Gives the offset from pivot to the bottom center of the scaled box. With size y 2,
            // center (0,1,0) and unit scale, the offset is zero, so the pivot sits on the hit
            // point.
            Vector3 centerToBottom = centerLocal - new Vector3(0f, localSize.y * 0.5f, 0f);
            Vector3 centerWS = surfRot * centerToBottom;

            // Subtracting the rotated offset puts the box's bottom on the hit point. desiredCenter
            // is the pivot position, not the box center.
            Vector3 desiredCenter = hit.point - centerWS;

            // Smooth position
            _targetPos = Vector3.Lerp(_preview.transform.position, desiredCenter, Time.deltaTime * surfaceFollowLerp);

            // Smooth yaw angle and build final rotation from angles
            float nextYaw = Mathf.LerpAngle(_currentYaw, _targetYaw, Time.deltaTime * smoothRotateLerp);
            // With forceSnap, the current yaw jumps straight to the target. Position is always
            // lerped, so on the first call the ghost starts from wherever Instantiate placed it.
            _currentYaw = forceSnap ? _targetYaw : nextYaw;

            _targetRot = alignToSurfaceNormal
                ? Quaternion.FromToRotation(Vector3.up, hit.normal) * Quaternion.Euler(0f, _currentYaw, 0f)
                : Quaternion.Euler(0f, _currentYaw, 0f);

            _preview.transform.SetPositionAndRotation(_targetPos, _targetRot);
        }

        private void ValidatePlacement()
        {
            var bc = _placeableDef.boundsCollider;

            // World/local center & half (match prefab’s collider size)
            Vector3 centerWS = _preview.transform.TransformPoint(bc.center);
            // The center goes through TransformPoint and the half extents are scaled by
            // lossyScale, so the box matches the ghost's current world pose.
            Vector3 halfWS = Vector3.Scale(bc.size * 0.5f, _preview.transform.lossyScale);
            Quaternion rotWS = _preview.transform.rotation;

            var hits = Physics.OverlapBox(centerWS, halfWS, rotWS, blockingMask, QueryTriggerInteraction.Ignore);
            // Validity starts from ground contact, so an off-ground ghost is invalid even with no
            // overlaps. Any hit not under the ghost makes it invalid.
            _isValid = _onGround;
            foreach (var h in hits)
            {
                if (h.transform.IsChildOf(_preview.transform)) continue; // skip self
                _isValid = false; return;
            }
        }

        private void CacheRenderers(GameObject root)
        {
            _renderers.Clear();
            _originalMats.Clear();
            root.GetComponentsInChildren(true, _renderers);
            foreach (var r in _renderers)
                _originalMats.Add(r.sharedMaterials);
        }

        private void SwapToPreviewMaterials(Material mat)
        {
            for (int i = 0; i < _renderers.Count; i++)
            {
                var r = _renderers[i];
                // Every material slot is replaced, so multi-material renderers are fully tinted. A
                // new array is assigned because the sharedMaterials getter returns a copy.
                int count = r.sharedMaterials.Length;
                var arr = new Material[count];
                for (int s = 0; s < count; s++) arr[s] = mat;
                r.sharedMaterials = arr;
            }
        }

        private void UpdateGhostMaterials() => SwapToPreviewMaterials(_isValid ? previewValidMat : previewInvalidMat);

        private void RestoreOriginalMaterials()
        {
            for (int i = 0; i < _renderers.Count; i++)
                _renderers[i].sharedMaterials = _originalMats[i];
        }

        private static float Normalize360(float a)
        {
            // Wraps any angle into [0, 360); for example, -30 gives 330 and 450 gives 90.
            a %= 360f; if (a < 0f) a += 360f; return a;
        }

        private static float FloorToMultiple(float value, float step) => Mathf.Floor(value / step) * step;
        private static float CeilToMultiple(float value, float step) => Mathf.Ceil(value / step) * step;

        private void StepSnap(int dir)
        {
            // Steps go to the next multiple of 90 in the chosen direction. From 100, down gives 90
            // and up gives 180. From exactly 90, down gives 0 and up gives 180.
            float y = Normalize360(_targetYaw);
            float lower = FloorToMultiple(y, 90f);
            float upper = CeilToMultiple(y, 90f);

            if (dir < 0)
                _targetYaw = (Mathf.Abs(y - lower) < 0.0001f) ? (lower - 90f) : lower;
            else
                _targetYaw = (Mathf.Abs(y - upper) < 0.0001f) ? (upper + 90f) : upper;
        }

        // ---------------- Network handler (client) ----------------
        [MessageHandler((ushort)SceneClientToClientId.BeginPlacement)]
        private static void OnBeginPlacement(Message msg)
        {
            ushort prefabId = msg.GetUShort();

            // The handler is static, so it finds a PlacementSystemOnline in the scene and forwards
            // the id. If there are several, which one is found is not fixed.
            var mgr = UnityEngine.Object.FindFirstObjectByType<PlacementSystemOnline>();
            if (mgr != null)
            {
                mgr.BeginPlacement(prefabId);
            }
            else
            {
                Debug.LogWarning($"[Placement] BeginPlacement({prefabId}) received but no PlacementSystemOnline found.");
            }
        }

    }
}
