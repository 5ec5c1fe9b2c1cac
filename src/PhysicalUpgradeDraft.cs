/*
 * Builds, places and animates a fan of physical upgrade cards in front of the drafting player, and
 * reports which card the local player aims at or shoots. Refresh is the per-frame entry point: it
 * rebuilds the cards when the drafter, the interactive player, the language or the choice list
 * changes, re-places them when the pose source or drafter position calls for it, and then eases
 * every card toward its fan slot. The interactive drafter publishes the card pose and hovered
 * index through LobbyNetwork, and spectators read them back from it. Reset destroys every mesh,
 * material and texture made at runtime, along with the root object.
 */
using BepInEx.Bootstrap;
using FishNet.Connection;
using FishNet.Object;
using TMPro;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace GameModeRounds;

/// <summary>
/// Upright upgrade cards fanned in front of the drafter, angled toward them.
/// Each card has a physical colour/metal/gloss/emission finish chosen by rarity.
/// </summary>
internal sealed class PhysicalUpgradeDraft : IDisposable
{
    /// <summary>
    /// Sizes and distances are in world units relative to the card root; a card is 0.50 wide, 0.72
    /// tall and 0.055 deep, and the root sits CardDistance ahead of the drafter's camera.
    /// </summary>
    private const float TitleFontSize = 0.80f;
    private const float DescriptionFontSize = 0.45f;
    private const float CardWidth = 0.50f;
    private const float CardHeight = 0.72f;
    private const float CardDepth = 0.055f;
    private const float CardChamfer = 0.05f;
    private const float CardMargin = 0.01f;
    private const float CardDistance = 1.45f;
    private const float CardSpacing = 0.54f;
    /// <summary>
    /// Compared as a squared distance, so 0.5 becomes 0.25 against the squared movement of the
    /// drafter's camera.
    /// </summary>
    private const float TeleportDistance = 0.5f;
    private const float Curvature = 0.11f;
    private const float CylindricalCurvature = 0.55f;
    private const float Elevation = 0.0f;
    /// <summary>
    /// Hex colours inserted into TextMeshPro rich-text color tags by ColorizeStats.
    /// </summary>
    private const string PositiveStatColor = "#63E06F";
    private const string NegativeStatColor = "#FF4F4F";

    /// <summary>
    /// Process-wide flag, so FindNativeCardBaseMaterial logs its outcome on the first search only,
    /// whether or not the material was found.
    /// </summary>
    private static bool _nativeBaseLogged;

    /// <summary>
    /// Holds every runtime-made object of one card so Reset can destroy them; Index is the card's
    /// position in LobbyNetwork.UpgradeChoices and is the value used for hover and shot targets.
    /// </summary>
    internal readonly record struct Card(Transform Transform, BoxCollider Collider, Material BodyMaterial,
        Material FaceMaterial, Material IconAreaMaterial, Texture2D IconTexture, Mesh BodyMesh,
        Mesh FaceMesh, Mesh IconAreaMesh, int Index);
    private readonly record struct CardFinish(string Name, Color Color, float Metallic,
        float Smoothness, float Emission);

    private readonly List<Card> _cards = new();
    private Player _drafter;
    private Player _interactivePlayer;
    private Transform _root;
    /// <summary>
    /// Drafter camera position at the last placement; DrafterTeleported compares against it to
    /// decide when to re-place the fan.
    /// </summary>
    private Vector3 _anchorPosition;
    /// <summary>
    /// Last hover index sent to the network; -1 means no card is aimed at.
    /// </summary>
    private int _localHoverIndex = -1;
    /// <summary>
    /// Identity of the built card set (drafter, language, choice ids); any difference triggers a
    /// full rebuild.
    /// </summary>
    private string _choiceKey = string.Empty;

    /// <summary>
    /// Returns true when the cards are shown this frame. Visible requires a live drafter with a
    /// camera, and spectators also need a shared draft pose, because they never compute one
    /// themselves.
    /// </summary>
    internal bool Refresh(bool visible, bool interactive, int drafterClientId)
    {
        var drafter = PlayerFor(drafterClientId);
        var localPlayer = Player.LocalPlayer;
        // Interactivity also needs a local player to aim with.
        interactive = interactive && localPlayer;
        if (!visible || !drafter || !drafter.CamObject)
        {
            Reset();
            return false;
        }

        // Including the language marker makes a language switch rebuild the cards with translated
        // text. Example: client 3 in English with choices A and B gives "3\nen\nA\nB".
        var key = drafterClientId + "\n" + (GameModeRoundsText.IsSpanish(null) ? "es\n" : "en\n") +
            string.Join("\n", Array.ConvertAll(LobbyNetwork.UpgradeChoices, choice => choice.Id));
        Player currentPlayer = interactive ? localPlayer : null;
        if (!interactive && !LobbyNetwork.HasDraftPose)
        {
            Reset();
            return false;
        }
        // The interactive drafter follows its own camera, re-placing only after a move larger than
        // TeleportDistance. Spectators re-apply the networked pose every frame so they track the
        // drafter's placement.
        if (!_root || _drafter != drafter || _interactivePlayer != currentPlayer || _choiceKey != key)
            Create(drafter, currentPlayer, key);
        else if (ShouldUseSharedPose(interactive, LobbyNetwork.HasDraftPose))
            Place(LobbyNetwork.DraftPosition, LobbyNetwork.DraftRotation);
        else if (DrafterTeleported(_anchorPosition, drafter.CamObject.position))
            Place(drafter);
        if (interactive) UpdateAim(localPlayer);
        // Spectators raise the card the drafter hovers, as reported by LobbyNetwork, and the
        // drafter raises its own local hover.
        PositionCards(interactive ? _localHoverIndex : LobbyNetwork.HoveredUpgradeIndex);
        return true;
    }

    /// <summary>
    /// Returns the index of the card under the crosshair at the moment of the shot, or -1 when the
    /// weapon is not the interactive player's draft weapon. Aim is re-cast here rather than read
    /// from the cached hover.
    /// </summary>
    internal int CaptureShotTarget(Weapon weapon)
    {
        if (!_interactivePlayer || weapon.Holder != _interactivePlayer || !LobbyNetwork.IsDraftWeapon(weapon))
            return -1;

        return AimedCard(_interactivePlayer);
    }

    /// <summary>
    /// Null while no fan exists.
    /// </summary>
    internal Vector3? FocusPosition => _root ? _root.position : null;

    /// <summary>
    /// Runtime-created meshes, materials and textures are not freed by destroying their GameObject,
    /// so each is destroyed explicitly before the root. Clearing the hover over the network first
    /// stops other clients showing a raised card.
    /// </summary>
    internal void Reset()
    {
        if (!_root) return;
        if (_interactivePlayer && LobbyNetwork.CanLocalChooseUpgrade) LobbyNetwork.SetHoveredUpgrade(-1);
        foreach (var card in _cards)
        {
            UnityEngine.Object.Destroy(card.BodyMaterial);
            UnityEngine.Object.Destroy(card.FaceMaterial);
            UnityEngine.Object.Destroy(card.IconAreaMaterial);
            UnityEngine.Object.Destroy(card.IconTexture);
            UnityEngine.Object.Destroy(card.BodyMesh);
            UnityEngine.Object.Destroy(card.FaceMesh);
            UnityEngine.Object.Destroy(card.IconAreaMesh);
        }
        UnityEngine.Object.Destroy(_root.gameObject);
        _cards.Clear();
        _drafter = null;
        _interactivePlayer = null;
        _root = null;
        _localHoverIndex = -1;
        _choiceKey = string.Empty;
        _anchorPosition = default;
    }

    public void Dispose() => Reset();

    /// <summary>
    /// Fields are set before Place because Place reads _drafter and _interactivePlayer, and only an
    /// interactive owner publishes the pose.
    /// </summary>
    private void Create(Player drafter, Player interactivePlayer, string choiceKey)
    {
        Reset();
        _drafter = drafter;
        _interactivePlayer = interactivePlayer;
        _choiceKey = choiceKey;
        _root = new GameObject("GameModeRoundsPhysicalDraft").transform;
        if (ShouldUseSharedPose(interactivePlayer is not null, LobbyNetwork.HasDraftPose))
            Place(LobbyNetwork.DraftPosition, LobbyNetwork.DraftRotation);
        else
            Place(drafter);

        // The native base is searched once per rebuild and shared by every card; each card copies
        // it, so the shared material is never modified.
        var nativeBase = FindNativeCardBaseMaterial();
        for (int i = 0; i < LobbyNetwork.UpgradeChoices.Length; i++)
        {
            var card = CreateCard(i, LobbyNetwork.UpgradeChoices[i], nativeBase);
            // Parenting without keeping world position leaves each card at local zero, so
            // PositionCards eases the cards outward from the root centre.
            card.Transform.SetParent(_root, false);
            _cards.Add(card);
        }

        Plugin.Log.LogInfo("Created " + _cards.Count + " shared physical upgrade card(s) for " + LobbyNetwork.ActiveDrafterName + ".");
    }

    /// <summary>
    /// Puts the root CardDistance ahead of the camera along an unobstructed horizontal direction,
    /// facing away from the drafter, so the card fronts at local -z face the drafter.
    /// </summary>
    private void Place(Player drafter)
    {
        var camera = drafter.CamObject;
        _anchorPosition = camera.position;
        var direction = FindOpenDraftDirection(drafter, camera.position, LobbyNetwork.UpgradeChoices.Length);
        _root.SetPositionAndRotation(camera.position + direction * CardDistance,
            Quaternion.LookRotation(direction, Vector3.up));
        if (_interactivePlayer) LobbyNetwork.SetDraftPose(_root.position, _root.rotation);
    }

    /// <summary>
    /// Used for the networked pose; the anchor still follows the drafter's camera so the teleport
    /// check stays meaningful.
    /// </summary>
    private void Place(Vector3 position, Quaternion rotation)
    {
        _anchorPosition = _drafter ? _drafter.CamObject.position : default;
        _root.SetPositionAndRotation(position, rotation);
    }

    /// <summary>
    /// Tries the preferred heading first, then alternates sides in 45-degree steps out to 180. It
    /// returns the first heading whose fan-sized box overlaps no level geometry, and returns the
    /// preferred heading if every candidate is blocked.
    /// </summary>
    private static Vector3 FindOpenDraftDirection(Player drafter, Vector3 origin, int cardCount)
    {
        // Looking straight up or down flattens to a zero vector, so the body's forward is used
        // next, then world forward.
        var preferred = Vector3.ProjectOnPlane(drafter.CamObject.forward, Vector3.up).normalized;
        if (preferred.sqrMagnitude < 0.5f)
            preferred = Vector3.ProjectOnPlane(drafter.Transform.forward, Vector3.up).normalized;
        if (preferred.sqrMagnitude < 0.5f)
            preferred = Vector3.forward;

        // Half the fan's width. Example: three cards give ((3 - 1) * 0.54 + 0.50) * 0.5 = 0.79.
        float arcWidth = ((Mathf.Max(1, cardCount) - 1) * CardSpacing + CardWidth) * 0.5f;
        var halfExtents = new Vector3(arcWidth, 0.42f, 0.40f);
        float[] candidateAngles = { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f };
        foreach (float angle in candidateAngles)
        {
            var direction = Quaternion.AngleAxis(angle, Vector3.up) * preferred;
            var rotation = Quaternion.LookRotation(direction, Vector3.up);
            var center = origin + direction * CardDistance;
            if (!Physics.CheckBox(center, halfExtents, rotation,
                    GameInfo.LevelLayer, QueryTriggerInteraction.Ignore))
                return direction;
        }

        return preferred;
    }

    /// <summary>
    /// Builds one card: a chamfered body in the rarity finish, a dark matte face, an icon quad and
    /// two text labels. Each child sits slightly further in front of the body's front surface at z
    /// = -0.0275 (-0.029, -0.031, -0.033), which keeps the layers from overlapping on screen.
    /// </summary>
    internal static Card CreateCard(int index, UpgradeChoice choice, Material nativeBase)
    {
        var cardObject = new GameObject($"Card_{index}_{choice.Id}",
            typeof(MeshFilter), typeof(MeshRenderer), typeof(BoxCollider));
        var filter = cardObject.GetComponent<MeshFilter>();
        var cardMesh = CreateChamferedBoxMesh(CardWidth, CardHeight, CardDepth, CardChamfer);
        filter.sharedMesh = cardMesh;
        var collider = cardObject.GetComponent<BoxCollider>();
        collider.size = new Vector3(CardWidth, CardHeight, CardDepth);
        // As a trigger the card does not block movement; HoveredCard still tests this collider
        // directly.
        collider.isTrigger = true;
        var renderer = cardObject.GetComponent<Renderer>();
        renderer.shadowCastingMode = ShadowCastingMode.On;
        renderer.receiveShadows = true;
        var finish = FinishFor(choice.Id);
        var cardMaterial = CreateCardMaterial(renderer, nativeBase,
            finish.Color, finish.Metallic, finish.Smoothness, finish.Emission);

        // A dark matte face on the front lets the finished border read as a card.
        var faceObject = new GameObject("MatteFace",
            typeof(MeshFilter), typeof(MeshRenderer));
        faceObject.transform.SetParent(cardObject.transform, false);
        faceObject.transform.localPosition = new Vector3(0f, 0f, -0.029f);
        float faceWidth = CardWidth - CardMargin * 2f;
        float faceHeight = CardHeight - CardMargin * 2f;
        var faceMesh = CreateChamferedQuadMesh(faceWidth, faceHeight,
            CardChamfer * faceWidth / CardWidth);
        faceObject.GetComponent<MeshFilter>().sharedMesh = faceMesh;
        var faceRenderer = faceObject.GetComponent<MeshRenderer>();
        faceRenderer.shadowCastingMode = ShadowCastingMode.Off;
        faceRenderer.receiveShadows = false;
        var faceMaterial = CreateCardMaterial(faceRenderer, nativeBase,
            new Color(0.035f, 0.065f, 0.085f), 0f, 0.04f);

        var iconAreaObject = new GameObject("IconArea",
            typeof(MeshFilter), typeof(MeshRenderer));
        iconAreaObject.transform.SetParent(cardObject.transform, false);
        iconAreaObject.transform.localPosition = new Vector3(0f, 0.085f, -0.031f);
        const float iconWidth = 0.28f;
        const float iconHeight = 0.20f;
        var iconAreaMesh = CreateQuadMesh(iconWidth, iconHeight);
        iconAreaObject.GetComponent<MeshFilter>().sharedMesh = iconAreaMesh;
        var iconAreaRenderer = iconAreaObject.GetComponent<MeshRenderer>();
        iconAreaRenderer.shadowCastingMode = ShadowCastingMode.Off;
        iconAreaRenderer.receiveShadows = false;
        // Throws when the upgrade is missing from the catalog or its icon is not a valid PNG,
        // which aborts card creation.
        var iconTexture = LoadIconTexture(choice.Id);
        var iconAreaMaterial = CreateIconMaterial(iconAreaRenderer, iconTexture);

        CreateText(cardObject.transform, "Title", choice.Name.ToUpperInvariant(),
            new Vector3(0f, 0.265f, -0.033f), new Vector2(0.38f, 0.09f), TitleFontSize);
        var description = CreateText(cardObject.transform, "Description", DescriptionFor(choice),
            new Vector3(0f, -0.19f, -0.033f), new Vector2(0.38f, 0.22f), DescriptionFontSize);
        description.alignment = TextAlignmentOptions.Top;
        Plugin.Log.LogInfo("Applied " + finish.Name +
            " card finish using the native PlankCurve/Lit base.");
        return new Card(cardObject.transform, collider, cardMaterial, faceMaterial,
            iconAreaMaterial, iconTexture, cardMesh, faceMesh, iconAreaMesh, index);
    }

    private static TextMeshPro CreateText(Transform parent, string name, string value,
        Vector3 position, Vector2 size, float maximumFontSize)
    {
        var textObject = new GameObject(name, typeof(TextMeshPro));
        textObject.transform.SetParent(parent, false);
        textObject.transform.localPosition = position;
        var text = textObject.GetComponent<TextMeshPro>();
        text.text = value;
        text.richText = true;
        text.alignment = TextAlignmentOptions.Center;
        text.enableAutoSizing = true;
        text.fontSizeMin = 0.20f;
        text.fontSizeMax = maximumFontSize;
        text.rectTransform.sizeDelta = size;
        text.color = Color.white;
        text.outlineWidth = 0.12f;
        text.outlineColor = Color.black;
        return text;
    }

    /// <summary>
    /// Returns an empty description for ids not found in the catalog.
    /// </summary>
    private static string DescriptionFor(UpgradeChoice choice)
    {
        if (!UpgradeCore.UpgradeApi.Catalog.TryGet(choice.Id, out var upgrade)) return string.Empty;
        return ColorizeStats(upgrade.GetDetailedDescription("LanvoRo.GameModeRounds/match"));
    }

    /// <summary>
    /// Works line by line because IsPenalty judges each line's sign and label separately. Example:
    /// "+0.25s Reload Time" turns red (more reload time is worse), while "-35% Reload Time" turns
    /// green.
    /// </summary>
    private static string ColorizeStats(string description)
    {
        return string.Join("\n", description.Split('\n').Select(line =>
            StatNumber.Replace(line, IsPenalty(line)
                ? "<color=" + NegativeStatColor + ">$0</color>"
                : "<color=" + PositiveStatColor + ">$0</color>")));
    }

    /// <summary>
    /// Labels where a negative number is good for the player, in English and Spanish; matched
    /// case-insensitively anywhere in the line.
    /// </summary>
    private static readonly string[] BeneficialReductionLabels =
    {
        "Reload Time", "Enemy Movement", "Movement Speed for",
        "tiempo de recarga", "movimiento de enemigos", "velocidad de movimiento durante"
    };

    /// <summary>
    /// A "+" line is a penalty only for reload time. A "-" line is a penalty unless it names a
    /// beneficial reduction. Lines starting with neither sign count as positive.
    /// </summary>
    private static bool IsPenalty(string line)
    {
        string trimmed = line.TrimStart();
        if (trimmed.StartsWith("+", StringComparison.Ordinal))
            return line.Contains("Reload Time", StringComparison.OrdinalIgnoreCase) ||
                line.Contains("tiempo de recarga", StringComparison.OrdinalIgnoreCase);

        return trimmed.StartsWith("-", StringComparison.Ordinal) &&
            !BeneficialReductionLabels.Any(label =>
                line.Contains(label, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The lookbehind stops matches inside words or after a decimal point, and the optional sign,
    /// decimals and %, s or m suffix are kept inside the coloured span. For example, "3s" in "for
    /// 3s" matches as a whole.
    /// </summary>
    private static readonly Regex StatNumber = new(@"(?<![\w.])[+-]?\d+(?:\.\d+)?(?:%|s|m)?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Ids without a rarity, and rarities not listed, fall back to the Common finish. Emission
    /// rises with rarity, from 0.15 up to 2.00 for Legendary.
    /// </summary>
    private static CardFinish FinishFor(string upgradeId) => GameModeRoundsUpgradeApi.TryGetRarity(upgradeId, out var rarity)
        ? rarity switch
        {
            GameModeRoundsRarity.Uncommon => new CardFinish("Uncommon",
                new Color(0.18f, 0.72f, 0.28f), 0.35f, 0.30f, 0.35f),
            GameModeRoundsRarity.Rare => new CardFinish("Rare",
                new Color(0.16f, 0.46f, 0.95f), 0.40f, 0.34f, 0.75f),
            GameModeRoundsRarity.Epic => new CardFinish("Epic",
                new Color(0.62f, 0.24f, 0.90f), 0.48f, 0.38f, 1.25f),
            GameModeRoundsRarity.Legendary => new CardFinish("Legendary",
                new Color(1.00f, 0.42f, 0.06f), 0.58f, 0.44f, 2.00f),
            _ => new CardFinish("Common",
                new Color(0.48f, 0.52f, 0.56f), 0.28f, 0.26f, 0.15f)
        }
        : new CardFinish("Common", new Color(0.48f, 0.52f, 0.56f), 0.28f, 0.26f, 0.15f);

    /// <summary>
    /// Copies the native base when one was found, otherwise falls back through a chain of shaders.
    /// Colour, emission, metallic and smoothness are written under several property names, and
    /// HasProperty skips any name the shader lacks.
    /// </summary>
    private static Material CreateCardMaterial(Renderer target, Material nativeBase, Color color,
        float metallic, float smoothness, float emission = 0f)
    {
        const string litShader = "Universal Render Pipeline/Lit";
        var shader = Shader.Find(litShader) ?? Shader.Find("Shader Graphs/DefaultShader") ?? Shader.Find("Sprites/Default");
        var material = nativeBase ? new Material(nativeBase) : new Material(shader);
        // Assigning to material gives the renderer this instance, which the Card record keeps for
        // later destruction.
        target.material = material;
        // Clear the base texture from this dynamic material so the selected card color fully replaces it.
        if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", null);
        SetColor(material, color);
        // Emission colour is the base colour scaled by strength, so Legendary's 2.00 pushes it
        // above 1 for a stronger glow.
        SetColor(material, color * emission, "_EmissionColor", "_EmisColor", "_EmissiveColor", "_GlowColor");
        if (emission > 0f) material.EnableKeyword("_EMISSION");
        else material.DisableKeyword("_EMISSION");
        if (material.HasProperty("_Emission")) material.SetFloat("_Emission", emission > 0f ? 1f : 0f);
        if (material.HasProperty("_AffectEmission")) material.SetFloat("_AffectEmission", emission > 0f ? 1f : 0f);
        SetFloat(material, metallic, "_Metallic", "_MetallicMetallicness", "_PlasticMetallicness");
        SetFloat(material, smoothness, "_Smoothness", "_MetallicSmoothness", "_PlasticSmoothness");
        return material;
    }

    /// <summary>The native PlankCurve/Lit material used as the card material base, or null.</summary>
    internal static Material FindNativeCardBaseMaterial()
    {
        foreach (var renderer in Resources.FindObjectsOfTypeAll<Renderer>())
        {
            if (!renderer || renderer.name.IndexOf("PlankCurve", StringComparison.OrdinalIgnoreCase) < 0) continue;
            var rendererPath = GetPath(renderer.transform);
            foreach (var material in renderer.sharedMaterials)
            {
                if (material && material.shader &&
                    string.Equals(material.name, "Lit", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(material.shader.name, "Universal Render Pipeline/Lit", StringComparison.Ordinal))
                {
                    if (!_nativeBaseLogged)
                    {
                        Plugin.Log.LogInfo("Using native card material base '" + material.name +
                            "' from '" + rendererPath + "' with shader '" + material.shader.name + "'.");
                        _nativeBaseLogged = true;
                    }
                    return material;
                }
            }
        }

        if (!_nativeBaseLogged)
        {
            Plugin.Log.LogWarning("Native PlankCurve/Lit material was not found; using a fresh URP/Lit material.");
            _nativeBaseLogged = true;
        }
        return null;
    }

    /// <summary>
    /// Climbs from the transform to the scene root, pushing names on a stack so they pop root
    /// first, giving a path such as "Level/Props/PlankCurve".
    /// </summary>
    private static string GetPath(Transform transform)
    {
        var parts = new Stack<string>();
        for (var current = transform; current; current = current.parent) parts.Push(current.name);
        return string.Join("/", parts);
    }

    private static void SetColor(Material material, Color color, params string[] extraProperties)
    {
        // Supply all known URP/Lit/custom-card colour names so an unexpected shader cannot leave a white card.
        var properties = extraProperties.Length == 0
            ? new[] { "_Base_Color", "_BaseColor", "_Color", "_Main_Color" }
            : extraProperties;
        foreach (var property in properties)
            if (material.HasProperty(property)) material.SetColor(property, color);
    }

    /// <summary>
    /// Properties missing from the shader are skipped without error.
    /// </summary>
    private static void SetFloat(Material material, float value, params string[] properties)
    {
        foreach (var property in properties)
            if (material.HasProperty(property)) material.SetFloat(property, value);
    }

    /// <summary>
    /// Builds a solid card: front and back caps from the chamfered outline plus one four-vertex
    /// quad per outline edge, giving each side its own flat normal and hard edges. With the
    /// eight-point outline this uses 96 triangle indices.
    /// </summary>
    private static Mesh CreateChamferedBoxMesh(float width, float height, float depth,
        float chamfer)
    {
        float z = depth * 0.5f;
        var outline = ChamferedOutline(width, height, chamfer);
        var vertices = new List<Vector3>(82);
        var normals = new List<Vector3>(82);
        var uvs = new List<Vector2>(82);
        var triangles = new List<int>(96);
        // The front cap lies at -z with its winding reversed, so the two caps face opposite ways
        // to match their normals.
        AddPolygonFace(vertices, normals, uvs, triangles, outline, -z, Vector3.back, true, width, height);
        AddPolygonFace(vertices, normals, uvs, triangles, outline, z, Vector3.forward, false, width, height);

        for (int index = 0; index < outline.Length; index++)
        {
            var a = outline[index];
            var b = outline[(index + 1) % outline.Length];
            // The outline runs counter-clockwise, so the edge direction rotated clockwise points
            // outward. The bottom edge, for example, gets (0, -1).
            var outward = new Vector2(b.y - a.y, a.x - b.x).normalized;
            AddFace(vertices, normals, uvs, triangles,
                new Vector3(a.x, a.y, -z), new Vector3(b.x, b.y, -z),
                new Vector3(b.x, b.y, z), new Vector3(a.x, a.y, z), new Vector3(outward.x, outward.y));
        }

        var mesh = new Mesh { name = "GameModeRoundsCard" };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    private static Mesh CreateChamferedQuadMesh(float width, float height, float chamfer)
    {
        var outline = ChamferedOutline(width, height, chamfer);
        int vertexCount = outline.Length + 1; // center fan vertex + rim
        var vertices = new List<Vector3>(vertexCount);
        var normals = new List<Vector3>(vertexCount);
        var uvs = new List<Vector2>(vertexCount);
        var triangles = new List<int>(outline.Length * 3);
        AddPolygonFace(vertices, normals, uvs, triangles, outline, 0f, Vector3.back, true, width, height);
        var mesh = new Mesh { name = "GameModeRoundsChamferedFace" };
        mesh.SetVertices(vertices);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Returns an octagon in counter-clockwise order, starting at the bottom edge. The chamfer is
    /// clamped to half the shorter side; at that limit neighbouring points coincide. For the card
    /// body: half sizes 0.25 by 0.36 and a chamfer of 0.05.
    /// </summary>
    private static Vector2[] ChamferedOutline(float width, float height, float chamfer)
    {
        float halfWidth = width * 0.5f;
        float halfHeight = height * 0.5f;
        chamfer = Mathf.Clamp(chamfer, 0f, Mathf.Min(halfWidth, halfHeight));
        return new[]
        {
            new Vector2(-halfWidth + chamfer, -halfHeight),
            new Vector2(halfWidth - chamfer, -halfHeight),
            new Vector2(halfWidth, -halfHeight + chamfer),
            new Vector2(halfWidth, halfHeight - chamfer),
            new Vector2(halfWidth - chamfer, halfHeight),
            new Vector2(-halfWidth + chamfer, halfHeight),
            new Vector2(-halfWidth, halfHeight - chamfer),
            new Vector2(-halfWidth, -halfHeight + chamfer)
        };
    }

    /// <summary>
    /// Adds a triangle fan around a centre vertex. UVs map the full width and height to 0..1, so a
    /// point at x = width / 2 gets u = 1. Reverse flips every triangle's winding to choose the side
    /// the cap faces.
    /// </summary>
    private static void AddPolygonFace(List<Vector3> vertices, List<Vector3> normals,
        List<Vector2> uvs, List<int> triangles, IReadOnlyList<Vector2> outline, float z,
        Vector3 normal, bool reverse, float width, float height)
    {
        int centerIndex = vertices.Count;
        vertices.Add(new Vector3(0f, 0f, z));
        normals.Add(normal);
        uvs.Add(new Vector2(0.5f, 0.5f));
        foreach (var point in outline)
        {
            vertices.Add(new Vector3(point.x, point.y, z));
            normals.Add(normal);
            uvs.Add(new Vector2(point.x / width + 0.5f, point.y / height + 0.5f));
        }

        for (int index = 0; index < outline.Count; index++)
        {
            int a = centerIndex + 1 + index;
            int b = centerIndex + 1 + (index + 1) % outline.Count;
            if (reverse) triangles.AddRange(new[] { centerIndex, b, a });
            else triangles.AddRange(new[] { centerIndex, a, b });
        }
    }

    private static Texture2D LoadIconTexture(string upgradeId)
    {
        if (!UpgradeCore.UpgradeApi.Catalog.TryGet(upgradeId, out var upgrade))
            throw new InvalidOperationException("Upgrade '" + upgradeId + "' was not found while creating its card.");

        // The 2x2 size is a placeholder; LoadImage resizes the texture to the PNG's dimensions,
        // and marking it non-readable releases the CPU-side copy.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            name = "GameModeRoundsIcon_" + upgradeId,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        if (texture.LoadImage(upgrade.GetIconPng(), markNonReadable: true)) return texture;

        // The failed texture is destroyed before throwing so it is not left behind.
        UnityEngine.Object.Destroy(texture);
        throw new InvalidOperationException("Upgrade icon '" + upgradeId + "' is not a valid PNG.");
    }

    private static Material CreateIconMaterial(Renderer target, Texture texture)
    {
        var shader = Shader.Find("Sprites/Default")
            ?? throw new InvalidOperationException("The Sprites/Default shader required by upgrade icons was not found.");
        var material = new Material(shader)
        {
            name = "GameModeRoundsIcon_" + texture.name,
            mainTexture = texture,
            color = Color.white
        };
        target.material = material;
        return material;
    }

    /// <summary>
    /// Vertices run bottom-left, top-left, top-right, bottom-right, with UVs in the same order, so
    /// the icon is upright when seen from -z, the side the normals face.
    /// </summary>
    private static Mesh CreateQuadMesh(float width, float height)
    {
        float halfWidth = width * 0.5f;
        float halfHeight = height * 0.5f;
        var mesh = new Mesh { name = "GameModeRoundsCardFace" };
        mesh.vertices = new[]
        {
            new Vector3(-halfWidth, -halfHeight, 0f),
            new Vector3(-halfWidth, halfHeight, 0f),
            new Vector3(halfWidth, halfHeight, 0f),
            new Vector3(halfWidth, -halfHeight, 0f)
        };
        mesh.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
        mesh.uv = new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right };
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>
    /// Appends one quad as two triangles sharing the first and third corners; the parameter names
    /// only fix the corner order.
    /// </summary>
    private static void AddFace(List<Vector3> vertices, List<Vector3> normals, List<Vector2> uvs,
        List<int> triangles, Vector3 bottomLeft, Vector3 topLeft, Vector3 topRight,
        Vector3 bottomRight, Vector3 normal)
    {
        int start = vertices.Count;
        vertices.AddRange(new[] { bottomLeft, topLeft, topRight, bottomRight });
        normals.AddRange(new[] { normal, normal, normal, normal });
        uvs.AddRange(new[] { Vector2.zero, Vector2.up, Vector2.one, Vector2.right });
        triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
    }

    /// <summary>
    /// Offsets are centred on the middle card: three cards give -1, 0 and 1. The list position sets
    /// the slot while card.Index decides the raise; these are equal because Create adds cards in
    /// order.
    /// </summary>
    private void PositionCards(int hoveredIndex)
    {
        float center = (_cards.Count - 1) * 0.5f;
        for (int index = 0; index < _cards.Count; index++)
        {
            var card = _cards[index];
            float raised = card.Index == hoveredIndex ? 0.08f : 0f;
            float offset = index - center;
            var target = FanPosition(offset, raised);
            var targetRotation = FanRotation(offset);
            // Frame-rate dependent easing on unscaled time, so cards keep moving while the game is
            // paused. At 60 fps each frame closes about 20% of the remaining gap.
            card.Transform.localPosition = Vector3.Lerp(
                card.Transform.localPosition, target, 12f * Time.unscaledDeltaTime);
            card.Transform.localRotation = Quaternion.Slerp(
                card.Transform.localRotation, targetRotation, 12f * Time.unscaledDeltaTime);
        }
    }

    private static Vector3 FanPosition(float offset, float raised) =>
        FanPosition(offset, raised, CardSpacing, Curvature, CylindricalCurvature, Elevation);

    /// <summary>
    /// Lays the cards along a horizontal circle of radius 1 / cylindricalCurvature, with arc length
    /// offset * spacing, and drops them on a parabola in y. Example with the defaults at offset 1:
    /// arc 0.54, angle 0.297, x ≈ 0.532, z ≈ -0.080 (toward the drafter), and y ≈ -0.032.
    /// </summary>
    private static Vector3 FanPosition(float offset, float raised,
        float spacing, float curvature, float cylindricalCurvature, float elevation)
    {
        var linear = offset * spacing;
        var angle = linear * cylindricalCurvature;
        var x = Mathf.Approximately(cylindricalCurvature, 0f)
            ? linear : Mathf.Sin(angle) / cylindricalCurvature;
        var z = Mathf.Approximately(cylindricalCurvature, 0f)
            ? 0f : (Mathf.Cos(angle) - 1f) / cylindricalCurvature;
        return new Vector3(x, elevation - curvature * linear * linear + raised, z);
    }

    private static Quaternion FanRotation(float offset) =>
        FanRotation(offset, CardSpacing, Curvature, CylindricalCurvature);

    /// <summary>
    /// Forward is the circle's outward radial direction, so each card's front faces the circle
    /// centre on the drafter's side. Up is the cross product of forward with the surface slope,
    /// which tilts outer cards to follow the parabola. At offset 0 this gives forward (0, 0, 1) and
    /// up (0, 1, 0).
    /// </summary>
    private static Quaternion FanRotation(float offset,
        float spacing, float curvature, float cylindricalCurvature)
    {
        var angle = offset * spacing * cylindricalCurvature;
        var tangent = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
        var surfaceSlope = new Vector3(Mathf.Cos(angle), -2f * curvature * offset * spacing,
            -Mathf.Sin(angle));
        var surfaceNormal = Vector3.Cross(tangent, surfaceSlope).normalized;
        return Quaternion.LookRotation(tangent, surfaceNormal);
    }

    private static bool DrafterTeleported(Vector3 previousAnchorPosition,
        Vector3 currentAnchorPosition) =>
        (currentAnchorPosition - previousAnchorPosition).sqrMagnitude >
            TeleportDistance * TeleportDistance;

    internal static bool ShouldUseSharedPose(bool interactive, bool hasPose) =>
        !interactive && hasPose;

    /// <summary>
    /// Self-check with fixed parameters that throws on any mismatch. With spacing 0.6, curvature
    /// 0.1, cylindrical 0.5 and elevation 0.2, offset 1 must give y = 0.2 - 0.1 * 0.36 = 0.164, a
    /// card facing the circle centre at z = -2, and the expected stat colouring.
    /// </summary>
    internal static void Validate()
    {
        var origin = FanPosition(0f, 0f, 0.6f, 0.1f, 0.5f, 0.2f);
        var right = FanPosition(1f, 0f, 0.6f, 0.1f, 0.5f, 0.2f);
        var rotation = FanRotation(1f, 0.6f, 0.1f, 0.5f);
        var center = new Vector3(0f, right.y, -2f);
        var surfaceNormal = new Vector3(Mathf.Cos(0.3f), -0.12f, -Mathf.Sin(0.3f));
        if (!Mathf.Approximately(origin.y, 0.2f) ||
            !Mathf.Approximately(right.y, 0.164f) || right.z >= 0f ||
            Vector3.Dot(rotation * Vector3.back, (center - right).normalized) < 0.999f ||
            Vector3.Dot(rotation * Vector3.right, surfaceNormal.normalized) < 0.999f ||
            !DrafterTeleported(Vector3.zero, new Vector3(3f, 0f, 0f)) ||
            DrafterTeleported(Vector3.zero, new Vector3(0.1f, 0f, 0f)) ||
            !ShouldUseSharedPose(false, true) ||
            ShouldUseSharedPose(true, true) ||
            ColorizeStats("+4 Bullets\n-70% Damage\n+0.25s Reload Time") !=
                "<color=#63E06F>+4</color> Bullets\n<color=#FF4F4F>-70%</color> Damage\n<color=#FF4F4F>+0.25s</color> Reload Time" ||
            ColorizeStats("-35% Reload Time\n-70% Movement Speed for 3s") !=
                "<color=#63E06F>-35%</color> Reload Time\n<color=#63E06F>-70%</color> Movement Speed for <color=#63E06F>3s</color>")
            throw new InvalidOperationException("Physical card fan validation failed.");
    }

    /// <summary>
    /// Sends the hover over the network only when it changes, not every frame.
    /// </summary>
    private void UpdateAim(Player player)
    {
        int hoveredIndex = AimedCard(player);
        if (hoveredIndex != _localHoverIndex)
        {
            _localHoverIndex = hoveredIndex;
            LobbyNetwork.SetHoveredUpgrade(hoveredIndex);
        }
    }

    /// <summary>
    /// Casts through the centre of the player's current camera view, where the crosshair is; no
    /// camera means no card.
    /// </summary>
    private int AimedCard(Player player)
    {
        var camera = player.CurCam;
        return camera
            ? HoveredCard(camera.ViewportPointToRay(new Vector3(0.5f, 0.5f)))
            : -1;
    }

    /// <summary>
    /// Returns null when no live player has that client id, and Refresh then hides the fan.
    /// </summary>
    private static Player PlayerFor(int clientId) =>
        PlayerManager.Players.FirstOrDefault(player =>
            player && !player.IsDeinitializing && player.Owner.ClientId == clientId);

    /// <summary>
    /// Returns the Index of the nearest card hit within 10 units, or -1 when none is hit.
    /// </summary>
    private int HoveredCard(Ray ray)
    {
        int hovered = -1;
        float closestDistance = float.PositiveInfinity;
        foreach (var card in _cards)
        {
            if (card.Collider.Raycast(ray, out var hit, 10f) && hit.distance < closestDistance)
            {
                hovered = card.Index;
                closestDistance = hit.distance;
            }
        }
        return hovered;
    }
}
