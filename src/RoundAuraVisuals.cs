/*
 * Draws aura shells around a player for each of its active upgrade auras while a round is being
 * played. Every player carries one component that, each late update, gets its aura list and
 * reconciles one child object per upgrade id against it, hiding the rest. The owning client
 * computes the list locally; other players' lists come from the lobby's synced player data. Mesh,
 * material and asset bundle are static and shared by all players, and a generation counter bumped
 * on each material creation lets every aura rebind them lazily. While auras show, the main camera
 * is forced to render a depth texture, and Reset restores the previous setting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace GameModeRounds;

/// <summary>
/// Its LateUpdate runs after scripts with a lower execution order.
/// </summary>
[DefaultExecutionOrder(11000)]
sealed class RoundAuraVisuals : MonoBehaviour
{
    /// <summary>
    /// A player sees their own aura fainter than rivals' auras: surface 0.07 against 0.12, edge
    /// 0.36 against 0.52.
    /// </summary>
    internal const float OwnerSurfaceAlpha = 0.07f;
    internal const float OwnerEdgeAlpha = 0.36f;
    internal const float RivalSurfaceAlpha = 0.12f;
    internal const float RivalEdgeAlpha = 0.52f;

    static readonly int EmissionId = Shader.PropertyToID("_Emission");
    static readonly int EdgeEmissionId = Shader.PropertyToID("_EdgeEmission");
    static readonly int FresnelStrengthId = Shader.PropertyToID("_FresnelStrength");
    static readonly int EdgeFresnelStrengthId = Shader.PropertyToID("_EdgeFresnelStrength");
    static readonly int EdgeWidthId = Shader.PropertyToID("_EdgeWidth");
    static readonly int IntersectionWidthId = Shader.PropertyToID("_IntersectionWidth");

    /// <summary>
    /// Keyed by upgrade id. Entries are only hidden, never removed, until the component is
    /// destroyed.
    /// </summary>
    readonly Dictionary<string, Aura> _auras = new();
    static Mesh _mesh;
    static Material _material;
    static AssetBundle _bundle;
    static UniversalAdditionalCameraData _depthCameraData;
    static CameraOverrideOption _previousDepthOption;
    static bool _loadFailed;
    /// <summary>
    /// Incremented each time the shared material is created; each Aura compares it with the
    /// generation it last bound.
    /// </summary>
    static int _resourceGeneration;
    Player _player;

    internal static void Attach(Player player)
    {
        // Reuses an existing component, so repeated client starts do not stack a second one.
        var visuals = player.GetComponent<RoundAuraVisuals>() ?? player.gameObject.AddComponent<RoundAuraVisuals>();
        visuals._player = player;
    }

    internal static void Validate()
    {
        _mesh ??= GoldbergMeshBuilder.Build();
        if (_mesh.subMeshCount != 1)
            throw new InvalidOperationException("GameMode: Rounds aura mesh validation failed.");
    }

    /// <summary>
    /// Restores the camera depth setting, frees the shared resources and clears _loadFailed, so the
    /// next TryMaterials tries loading again.
    /// </summary>
    internal static void Reset()
    {
        RestoreDepthTexture();
        if (_mesh) UnityEngine.Object.Destroy(_mesh);
        if (_material) UnityEngine.Object.Destroy(_material);
        _bundle?.Unload(true);
        _mesh = null;
        _material = null;
        _bundle = null;
        _loadFailed = false;
    }

    void LateUpdate()
    {
        if (!_player) return;
        Reconcile(VisibleAuras());
    }

    AuraState[] VisibleAuras()
    {
        // No auras when the mode is inactive, the phase is not Playing, or the player is dead.
        if (!Plugin.IsModeActive || Plugin.Instance.Session.Phase != RoundPhase.Playing || _player.Dying.IsDead)
            return Array.Empty<AuraState>();
        if (_player.Owner.IsLocalClient)
            return GameModeRoundsUpgrades.ResolveAuras(_player, LobbyNetwork.SelectedWeapon());

        // Looks the player up by client id; a missing entry or null aura list counts as empty.
        int index = Array.FindIndex(LobbyNetwork.Players, player => player.ClientId == _player.Owner.ClientId);
        return index < 0 ? Array.Empty<AuraState>() : LobbyNetwork.Players[index].Auras ?? Array.Empty<AuraState>();
    }

    void Reconcile(AuraState[] states)
    {
        // The depth texture is forced only when there is something to draw and the material
        // exists.
        if (states.Length == 0 || !TryMaterials())
        {
            HideAll();
            return;
        }
        EnsureDepthTexture();

        // Auras that are absent from this frame's list, or whose refresh failed, are hidden by the
        // loop below.
        var live = new HashSet<string>();
        foreach (var state in states)
            if (TryRefresh(state)) live.Add(state.UpgradeId);
        foreach (var (id, aura) in _auras) aura.Root.SetActive(live.Contains(id));
    }

    bool TryRefresh(AuraState state)
    {
        // Rejects non-positive, NaN and infinite radii and upgrade ids missing from the catalog,
        // so no object is created for them.
        if (state.Radius <= 0f || float.IsNaN(state.Radius) || float.IsInfinity(state.Radius)) return false;
        if (!UpgradeCore.UpgradeApi.Catalog.TryGet(state.UpgradeId, out var definition)) return false;
        if (!_auras.TryGetValue(state.UpgradeId, out var aura))
        {
            _auras[state.UpgradeId] = aura = new Aura(_player.Transform, _player.Owner.ClientId, state.UpgradeId);
            Plugin.Log.LogInfo($"Showing {definition.DisplayName} aura at {state.Radius:0.##}m for client {_player.Owner.ClientId}.");
        }
        aura.Refresh(state.Radius, definition.BadgeColor, _player.Owner.IsLocalClient);
        return true;
    }

    void HideAll()
    {
        foreach (var aura in _auras.Values) if (aura.Root.activeSelf) aura.Root.SetActive(false);
    }

    static bool TryMaterials()
    {
        if (_material) return true;
        if (_loadFailed) return false;
        // The bundle is loaded from this plugin's folder. When the shader is missing, the bundle
        // is unloaded and _loadFailed stops further attempts until Reset.
        _bundle ??= AssetBundle.LoadFromFile(Path.Combine(Paths.PluginPath, "GameModeRounds", "rounds-auras"));
        var shader = _bundle ? _bundle.LoadAsset<Shader>("Aura") : null;
        if (!shader)
        {
            Plugin.Log.LogError("Aura shader is unavailable; round auras will remain hidden.");
            _bundle?.Unload(true);
            _bundle = null;
            _loadFailed = true;
            return false;
        }
        // Builds the mesh here if Validate has not already done so.
        _mesh ??= GoldbergMeshBuilder.Build();
        _material = CreateMaterial(shader);
        // Bumping the generation makes every existing aura rebind the new material on its next
        // refresh.
        _resourceGeneration++;
        return true;
    }

    static Material CreateMaterial(Shader shader)
    {
        var material = new Material(shader) { name = "GameModeRounds Aura" };
        material.SetFloat(EmissionId, 0.2f);
        material.SetFloat(EdgeEmissionId, 0.65f);
        material.SetFloat(FresnelStrengthId, 0.6f);
        material.SetFloat(EdgeFresnelStrengthId, 1.5f);
        material.SetFloat(EdgeWidthId, 2f);
        material.SetFloat(IntersectionWidthId, 3f);
        return material;
    }

    /// <summary>
    /// Acts only when the main camera's data changes: the previous camera gets its setting back,
    /// and the new one's setting is saved before being forced On.
    /// </summary>
    static void EnsureDepthTexture()
    {
        Camera camera = Camera.main;
        if (!camera) return;
        UniversalAdditionalCameraData data = camera.GetUniversalAdditionalCameraData();
        if (data == _depthCameraData) return;
        RestoreDepthTexture();
        _depthCameraData = data;
        _previousDepthOption = data.requiresDepthOption;
        data.requiresDepthOption = CameraOverrideOption.On;
    }

    static void RestoreDepthTexture()
    {
        if (_depthCameraData) _depthCameraData.requiresDepthOption = _previousDepthOption;
        _depthCameraData = null;
    }

    /// <summary>
    /// Destroys only this player's aura objects; the shared mesh and material remain.
    /// </summary>
    void OnDestroy()
    {
        foreach (var aura in _auras.Values) Destroy(aura.Root);
        _auras.Clear();
    }

    sealed class Aura
    {
        static readonly int AuraColorId = Shader.PropertyToID("_AuraColor");
        static readonly int SurfaceAlphaId = Shader.PropertyToID("_SurfaceAlpha");
        static readonly int EdgeAlphaId = Shader.PropertyToID("_EdgeAlpha");
        static readonly int SeedId = Shader.PropertyToID("_Seed");

        internal readonly GameObject Root;
        readonly MeshFilter _filter;
        readonly MeshRenderer _renderer;
        readonly float _seed;
        /// <summary>
        /// A per-aura property block varies color, alpha and seed without a separate material for
        /// each aura.
        /// </summary>
        readonly MaterialPropertyBlock _properties = new();
        /// <summary>
        /// -1 never equals the counter, which starts at 0, so the first BindResources call always
        /// binds.
        /// </summary>
        int _boundResourceGeneration = -1;

        internal Aura(Transform parent, int clientId, string id)
        {
            // The object is named after the part of the id after the last '/'; an id without '/'
            // is used whole.
            Root = new GameObject("RoundAura_" + id[(id.LastIndexOf('/') + 1)..]);
            Root.transform.SetParent(parent, false);
            _filter = Root.AddComponent<MeshFilter>();
            _renderer = Root.AddComponent<MeshRenderer>();
            // The seed depends only on client id and upgrade id, so the same player and upgrade
            // always get the same orientation and shader seed.
            uint seed = VisualSeed(clientId, id);
            // Scales the full uint range onto 0 to 2π: 2^32 maps to 2π.
            _seed = seed * (2f * Mathf.PI / 4294967296f);
            // Each Euler angle comes from a different shift of the seed taken modulo 360.
            Root.transform.localRotation = Quaternion.Euler(seed % 360, (seed >> 8) % 360, (seed >> 16) % 360);
            BindResources();
        }

        internal void Refresh(float radius, Color color, bool owner)
        {
            BindResources();
            // The radius is applied as a uniform local scale.
            Root.transform.localScale = Vector3.one * radius;
            _properties.SetColor(AuraColorId, color);
            _properties.SetFloat(SurfaceAlphaId, owner ? OwnerSurfaceAlpha : RivalSurfaceAlpha);
            _properties.SetFloat(EdgeAlphaId, owner ? OwnerEdgeAlpha : RivalEdgeAlpha);
            _properties.SetFloat(SeedId, _seed);
            _renderer.SetPropertyBlock(_properties);
            if (!Root.activeSelf) Root.SetActive(true);
        }

        void BindResources()
        {
            if (_boundResourceGeneration == _resourceGeneration) return;
            _filter.sharedMesh = _mesh;
            _renderer.sharedMaterial = _material;
            _boundResourceGeneration = _resourceGeneration;
        }

        /// <summary>
        /// FNV-1a over the id's UTF-16 chars, with the client id mixed in through one more xor and
        /// multiply round; arithmetic wraps on overflow.
        /// </summary>
        static uint VisualSeed(int clientId, string id)
        {
            unchecked
            {
                uint hash = 0x811C9DC5u;
                foreach (char c in id) hash = (hash ^ c) * 0x01000193u;
                return (hash ^ (uint)clientId) * 0x01000193u;
            }
        }
    }
}
