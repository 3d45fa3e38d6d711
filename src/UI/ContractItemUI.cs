/*
 * Builds and places an extra cosmetic card beside a contract's info text in world space. Show
 * finds or creates the card under a ContractUI, positions it below the photo, and renders paper,
 * frame, icon and badge into a RenderTexture used by the card's quad. It can also move a stamp so
 * the stamp stays in front of the card, and it restores the stamp when the card is hidden. A
 * shared note explains the "?" placeholder and is shown while any active card displays it. Loading
 * sprite, paper texture and silhouette material are built once and cached in static fields.
 */
using System;
using System.IO;
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using MelonLoader;
using MelonLoader.Utils;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppRandomGeneration.Contracts;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TellMeCosmetics.UI;

public static class ContractItemUI
{
    /// <summary>
    /// Describes what one card should show. Show may overwrite AltIcon when a loading state is
    /// asked for but no spinner sprite could be read.
    /// </summary>
    public sealed class View
    {
        public Sprite Icon;
        public Sprite Frame;
        public string AltIcon;       // shown when there is no icon
        public Color FrameColor = Color.white;
        /// <summary>
        /// When set, Compose skips the frame and draws the icon in flat white through
        /// SilhouetteMaterial.
        /// </summary>
        public bool Silhouette;
        public bool New;
        public bool Loading;
    }

    /// <summary>
    /// Show, UpdateNote and Spin find the card as a child of the ContractUI by this name, so it
    /// must stay unique under that transform.
    /// </summary>
    private const string Name = "TMC Contract Cosmetic";
    /// <summary>
    /// Card layout units: Create sizes the canvas to 100 by 114, and Compose and Place convert them
    /// to pixels and world size.
    /// </summary>
    private const float Width = 100f;
    private const float IconHeight = 100f;
    private const float LabelHeight = 14f;
    private const float Border = 6f;

    /// <summary>
    /// Call on every change of the view. It reuses the card if one exists, so repeated calls only
    /// update content, placement and the note.
    /// </summary>
    public static void Show(ContractUI ui, View view)
    {
        var go = ui.transform.Find(Name)?.gameObject ?? Create(ui);
        var spinner = go.transform.Find("Spinner").gameObject;
        // A loading state counts only if the spinner sprite exists. Otherwise an ellipsis replaces
        // the spinner so the card still has something to show.
        var loading = view.Loading && LoadingSprite() != null;
        if (view.Loading && !loading)
            view.AltIcon = "…";
        spinner.SetActive(loading);
        // The card is visible only with a working spinner, an icon, or non-empty alt text.
        var shown = loading || view.Icon != null || !string.IsNullOrEmpty(view.AltIcon);
        go.SetActive(shown);
        var alt = go.transform.Find("Alt").GetComponent<TextMeshProUGUI>();

        if (!shown)
        {
            // The alt text is cleared so UpdateNote no longer counts this hidden card as showing
            // "?".
            alt.text = "";
            // Stamp renderers, which may sit on a stamp's children, are returned to their home
            // positions so that hiding the card undoes the move made by Place.
            foreach (var stamp in ui.stamps ?? new Il2CppReferenceArray<GameObject>(0))
                if (stamp != null)
                    foreach (var seal in stamp.GetComponentsInChildren<Renderer>(true))
                        seal.transform.position = SealHome(seal.transform).position;
            UpdateNote(ui);
            return;
        }

        // Place runs before the texture is redrawn, and it may move a stamp renderer, which the
        // hidden branch above moves back.
        Place(ui, go.transform);
        var mr = go.transform.Find("Paper").GetComponent<MeshRenderer>();
        // Passing the current texture lets Compose draw into the same RenderTexture instead of
        // allocating one per call. Each card's material comes from its own Lit call, so this
        // changes only this card.
        mr.sharedMaterial.mainTexture = Compose(mr.sharedMaterial.mainTexture?.TryCast<RenderTexture>(), view);
        // Alt text shows only when there is no icon, and null alt text becomes empty.
        alt.text = view.Icon == null ? view.AltIcon ?? "" : "";
        go.transform.Find("Badge").gameObject.SetActive(view.New);
        UpdateNote(ui);
    }

    /// <summary>
    /// Checks every ContractUI, including inactive ones, and shows the note while any active card's
    /// alt text is exactly "?". The note is created lazily on first need and anchored to the last
    /// custom ContractUI found, or to ui when none is custom.
    /// </summary>
    private static void UpdateNote(ContractUI ui)
    {
        var all = Object.FindObjectsOfType<ContractUI>(true);
        var unknown = false;
        var anchor = ui;
        foreach (var u in all)
        {
            if (u.IsCustom)
                anchor = u;
            var card = u.transform.Find(Name);
            unknown |= card != null && card.gameObject.activeSelf && card.Find("Alt").GetComponent<TextMeshProUGUI>().text == "?";
        }

        // The note is cached statically and never recreated. When nothing is unknown and no note
        // exists yet, nothing is built.
        if (note == null)
        {
            if (!unknown)
                return;
            note = CreateNote(anchor);
        }

        note.gameObject.SetActive(unknown);
    }

    /// <summary>
    /// Builds the world-space note text under the anchor's parent. It faces along the anchor's
    /// right axis, flipped to match the info text's forward, and is placed below the anchor's
    /// bounds.
    /// </summary>
    private static Transform CreateNote(ContractUI anchor)
    {
        Transform infoText = anchor.infoText.transform;
        var right = anchor.transform.right;
        // Flipping right keeps the note facing the same way as the info text.
        if (Vector3.Dot(right, infoText.forward) < 0f)
            right = -right;
        var up = Vector3.ProjectOnPlane(Vector3.up, right).normalized;
        var across = Vector3.Cross(up, right);

        var renderer = anchor.GetComponent<Renderer>();
        // Without a renderer, a unit box at the info text stands in for the anchor's bounds.
        var bounds = renderer != null ? renderer.bounds : new Bounds(infoText.position, Vector3.one);
        var span = Extent(bounds.size, across);
        var bottom = bounds.center - up * (Extent(bounds.size, up) / 2f);

        var go = new GameObject(NoteName);
        go.transform.SetParent(anchor.transform.parent, false);
        go.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        var rt = go.GetComponent<RectTransform>();
        rt.sizeDelta = new Vector2(400f, 110f);
        go.transform.rotation = Quaternion.LookRotation(right, up);
        // Offsets are fractions of the anchor's width along "across". For example, a span of 2
        // puts the note 1.9 below the bottom edge and makes it 3 units wide.
        go.transform.position = bottom + across * (span * -0.06f) - up * (span * 0.95f) - right * (span * 0.01f);
        // World width becomes 1.5 times span, spread over the 400-unit canvas. Dividing by the
        // parent's lossyScale below makes that world size hold whatever the parent's scale is.
        var s = span * 1.5f / rt.sizeDelta.x;
        var scale = go.transform.parent.lossyScale;
        go.transform.localScale = new Vector3(s / scale.x, s / scale.y, s / scale.z);

        var tmp = go.AddComponent<TextMeshProUGUI>();
        tmp.font = anchor.infoText.font;
        tmp.fontSize = 28f;
        tmp.color = new Color(0.4f, 0.37f, 0.32f, 0.85f);
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.enableWordWrapping = true;
        tmp.raycastTarget = false;
        tmp.text = "<b>TellMeCosmetics Note:</b>\n<b><size=140%>?</size> =</b> cannot be predicted yet\nPlay that map type once to reveal it";
        return go.transform;
    }

    /// <summary>
    /// Builds the card hierarchy once. Show, Spin and UpdateNote find its children by the names
    /// "Paper", "Alt", "Spinner" and "Badge".
    /// </summary>
    private static GameObject Create(ContractUI ui)
    {
        var go = new GameObject(Name);
        go.transform.SetParent(ui.transform, false);
        go.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        go.AddComponent<CanvasGroup>().interactable = false;
        go.GetComponent<RectTransform>().sizeDelta = new Vector2(Width, Width + LabelHeight);

        // The paper quad is 112 by 126 units and sits 0.05 behind the canvas plane, so the text
        // children draw over its rendered texture.
        Quad(go, "Paper", Vector2.zero, new Vector2(PaperW, PaperH), 0.05f, Lit());

        // Alt text and spinner are raised by half the label height, 7 units, centring them in the
        // 100-unit icon area above the label strip.
        var alt = Text(ui, Child(go, "Alt", new Vector2(0f, LabelHeight / 2f), new Vector2(Width, IconHeight)), 80f);
        alt.fontStyle = FontStyles.Bold;
        alt.color = new Color(0.85f, 0.85f, 0.8f);
        var spinner = Child(go, "Spinner", new Vector2(0f, LabelHeight / 2f), new Vector2(Width, IconHeight) * 0.45f);
        var image = spinner.AddComponent<Image>();
        image.sprite = LoadingSprite();
        image.color = alt.color;
        image.raycastTarget = false;

        var badge = Text(ui, Child(go, "Badge", BadgePos, BadgeSize), 21f);
        badge.text = "NEW";
        badge.fontStyle = FontStyles.Bold;
        badge.color = Color.white;

        return go;
    }

    private static GameObject Child(GameObject root, string name, Vector2 pos, Vector2 size)
    {
        var go = new GameObject(name);
        go.transform.SetParent(root.transform, false);
        var rt = go.AddComponent<RectTransform>();
        rt.anchoredPosition = pos;
        rt.sizeDelta = size;
        return go;
    }

    /// <summary>
    /// Creates a quad mesh with its collider destroyed at once, so the card adds no physics
    /// collider. Shadows are turned off so the flat card casts none.
    /// </summary>
    private static void Quad(GameObject root, string name, Vector2 pos, Vector2 size, float z, Material mat)
    {
        var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
        go.name = name;
        Object.DestroyImmediate(go.GetComponent<Collider>());
        go.transform.SetParent(root.transform, false);
        go.transform.localPosition = new Vector3(pos.x, pos.y, z);
        go.transform.localScale = new Vector3(size.x, size.y, 1f);
        var r = go.GetComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.shadowCastingMode = ShadowCastingMode.Off;
    }

    /// <summary>
    /// Returns a fresh HDRP Lit material each call, so every card owns its material and texture.
    /// </summary>
    private static Material Lit()
    {
        var m = new Material(Shader.Find("HDRP/Lit"));
        m.SetFloat("_Smoothness", 0f);
        return m;
    }

    /// <summary>
    /// Meant to be called every frame. It turns the spinner a half turn per second about its own z
    /// axis, and only while the spinner is active.
    /// </summary>
    public static void Spin(ContractUI ui)
    {
        var spinner = ui.transform.Find(Name + "/Spinner");
        if (spinner != null && spinner.gameObject.activeSelf)
            spinner.Rotate(0f, 0f, -180f * Time.deltaTime, Space.Self);
    }

    // The loading indicator, read out of the game's assets at first use.
    private static Sprite LoadingSprite()
    {
        // loadingTried makes the read happen at most once per run. After a failure, every call
        // returns null without touching the files again.
        if (loadingSprite != null || loadingTried)
            return loadingSprite;
        loadingTried = true;
        try
        {
            var gameData = MelonEnvironment.UnityGameDataDirectory;
            var manager = new AssetsManager();
            // The scan below reads each Texture2D's raw bytes. The name is a 32-bit length
            // followed by that many UTF-8 bytes.
            var instance = manager.LoadAssetsFile(Path.Combine(gameData, "sharedassets3.assets"), false);
            try
            {
                var reader = instance.file.Reader;
                foreach (var info in instance.file.GetAssetsOfType(AssetClassID.Texture2D))
                {
                    reader.Position = info.GetAbsoluteByteOffset(instance.file);
                    var bytes = reader.ReadBytes((int)info.ByteSize);
                    var length = BitConverter.ToInt32(bytes, 0);
                    if (length != LoadingName.Length || System.Text.Encoding.UTF8.GetString(bytes, 4, length) != LoadingName)
                        continue;
                    // Skips the name, rounded up to a 4-byte boundary, plus 8 more bytes. For
                    // example, a 5-byte name gives 4 + 8 + 8 = 20.
                    var p = 4 + ((length + 3) / 4) * 4 + 8;
                    var width = BitConverter.ToInt32(bytes, p);
                    var height = BitConverter.ToInt32(bytes, p + 4);
                    var format = BitConverter.ToInt32(bytes, p + 16);
                    var mark = System.Text.Encoding.ASCII.GetBytes("sharedassets3.assets.resS");
                    // The last occurrence of the resource file's name is used. The 64-bit offset
                    // sits 16 bytes before it and the 32-bit size 8 bytes before it, so fewer than
                    // 16 preceding bytes means nothing can be read.
                    var at = bytes.AsSpan().LastIndexOf(mark);
                    if (at < 16)
                        return null;
                    var offset = BitConverter.ToInt64(bytes, at - 16);
                    var size = BitConverter.ToInt32(bytes, at - 8);
                    var data = new byte[size];
                    using (var stream = File.OpenRead(Path.Combine(gameData, "sharedassets3.assets.resS")))
                    {
                        stream.Position = offset;
                        // Stream.Read may return fewer bytes than asked, so it loops until size
                        // bytes are in. A zero return means the file ended early, which throws and
                        // is logged below.
                        for (var read = 0; read < size;)
                        {
                            var n = stream.Read(data, read, size - read);
                            if (n <= 0)
                                throw new EndOfStreamException();
                            read += n;
                        }
                    }
                    var texture = new Texture2D(width, height, (TextureFormat)format, false)
                    {
                        hideFlags = HideFlags.DontUnloadUnusedAsset,
                    };
                    texture.LoadRawTextureData(data);
                    // Apply with makeNoLongerReadable set drops the CPU copy after upload.
                    // DontUnloadUnusedAsset keeps the texture and sprite alive across asset
                    // unloads, since they are cached statically.
                    texture.Apply(false, true);
                    loadingSprite = Sprite.Create(texture, new Rect(0f, 0f, width, height), new Vector2(0.5f, 0.5f));
                    loadingSprite.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    return loadingSprite;
                }
            }
            finally
            { manager.UnloadAll(); }
        }
        catch (Exception e)
        { MelonLogger.Warning("Loading icon not read: " + e.Message); }
        return null;
    }

    /// <summary>
    /// Draws the card face into rt, or into a new 224 by 252 texture when none is passed. Layers,
    /// from back to front: paper, half-black square, tinted frame, icon, badge backing.
    /// </summary>
    private static RenderTexture Compose(RenderTexture rt, View view)
    {
        const int width = (int)PaperW * PxPerUnit, height = (int)PaperH * PxPerUnit;
        if (rt is null)
            rt = new RenderTexture(width, height, 0);
        var previous = RenderTexture.active;
        // The active render target and GL matrix are saved and restored so drawing here does not
        // disturb other rendering. The pixel matrix puts y = 0 at the top.
        RenderTexture.active = rt;
        GL.PushMatrix();
        GL.LoadPixelMatrix(0f, width, height, 0f);
        GL.Clear(true, true, Color.clear);

        Graphics.DrawTexture(new Rect(0f, 0f, width, height), PaperTexture());

        var side = Width * PxPerUnit;
        // Both offsets use the width, so the 200-pixel square sits at (12, 12): level with the top
        // inset, not centred vertically.
        var area = new Rect((width - side) / 2f, (width - side) / 2f, side, side);
        Graphics.DrawTexture(area, Texture2D.whiteTexture, new Rect(0f, 0f, 1f, 1f), 0, 0, 0, 0, new Color(0f, 0f, 0f, 0.5f));
        var gray = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        if (!view.Silhouette && view.Frame != null)
        {
            var tex = view.Frame.texture;
            var src = view.Frame.textureRect;
            Graphics.DrawTexture(area, tex,
                new Rect(src.x / tex.width, src.y / tex.height, src.width / tex.width, src.height / tex.height),
                0, 0, 0, 0, view.FrameColor * 0.5f);
        }

        DrawSprite(view.Icon, area, 0.8f, view.Silhouette ? Color.white : gray, view.Silhouette ? SilhouetteMaterial() : null);

        if (view.New)
        {
            // BadgePos is measured from the card centre with y up, so it is flipped into top-down
            // pixels. (56+26, 63−50)×2 gives centre (164, 26) and a 112 by 48 rectangle.
            var centre = new Vector2(PaperW / 2f + BadgePos.x, PaperH / 2f - BadgePos.y) * PxPerUnit;
            var size = BadgeSize * PxPerUnit;
            Graphics.DrawTexture(new Rect(centre - size / 2f, size), Texture2D.whiteTexture, new Rect(0f, 0f, 1f, 1f), 0, 0, 0, 0,
                new Color(0.45f, 0.06f, 0.05f, 0.5f));
        }

        GL.PopMatrix();
        RenderTexture.active = previous;
        return rt;
    }

    // `fill` is the sprite's larger side's share of the area
    private static void DrawSprite(Sprite sprite, Rect area, float fill, Color tint, Material mat = null)
    {
        if (sprite == null)
            return;
        var tex = sprite.texture;
        var src = sprite.textureRect;
        var s = Mathf.Min(area.width, area.height) * fill;
        var width = src.width >= src.height ? s : s * src.width / src.height;
        var height = src.width >= src.height ? s * src.height / src.width : s;
        // textureRect is in pixels of a possibly shared atlas, so it is divided by the texture
        // size to get UVs.
        var uv = new Rect(src.x / tex.width, src.y / tex.height, src.width / tex.width, src.height / tex.height);
        Graphics.DrawTexture(new Rect(area.center.x - width / 2f, area.center.y - height / 2f, width, height), tex, uv, 0, 0, 0, 0, tint, mat);
    }

    /// <summary>
    /// Cached and marked DontUnloadUnusedAsset, so one instance serves every silhouette draw.
    /// </summary>
    internal static Material SilhouetteMaterial()
    {
        if (silhouette != null)
            return silhouette;
        silhouette = new Material(Shader.Find("GUI/Text Shader")) { color = Color.white };
        silhouette.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return silhouette;
    }

    /// <summary>
    /// Every card label borrows the info text's font. The font material's face colour is set to
    /// white, while the text colour carries the tint.
    /// </summary>
    private static TextMeshProUGUI Text(ContractUI ui, GameObject go, float size)
    {
        var text = go.AddComponent<TextMeshProUGUI>();
        text.font = ui.infoText.font;
        text.color = new Color(0.12f, 0.1f, 0.08f);
        text.fontMaterial.SetColor("_FaceColor", Color.white);
        text.fontSize = size;
        text.alignment = TextAlignmentOptions.Center;
        text.enableWordWrapping = true;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Scales and positions the card from the first photo renderer's bounds, or from the info
    /// text's width when there is none. If a stamp renderer is found, the card turns to face the
    /// ContractUI's right axis and the stamp is moved in front of it.
    /// </summary>
    private static void Place(ContractUI ui, Transform root)
    {
        var infoText = ui.infoText.transform;
        var right = infoText.right;
        var up = infoText.up;
        var facing = infoText.forward;

        var filters = ui.photoMeshFilters;
        var photoRenderer = filters != null && filters.Length > 0 ? filters[0]?.GetComponent<Renderer>() : null;
        Vector3 centre;
        float span;
        Renderer seal;
        if (photoRenderer != null)
        {
            var bounds = photoRenderer.bounds;
            span = Extent(bounds.size, right);
            // Centre here is the bottom middle of the photo's bounds.
            centre = bounds.center - up * (Extent(bounds.size, up) / 2f);
        }
        else
        {
            span = ui.infoText.rectTransform.rect.width * infoText.lossyScale.x;
            // Without a photo, span is the info text's world width and the centre sits one span
            // below it.
            centre = infoText.position - up * span;
        }

        // The card's Width is scaled to 55% of that span.
        var scale = span * 0.55f / Width;
        // For example, span 2 gives scale 0.011 and a card height of 114 × 0.011 ≈ 1.25. The card
        // then sits half that plus 0.02 below the centre.
        var cardHeight = (Width + LabelHeight) * scale;
        var position = centre - up * (cardHeight / 2f + span * 0.01f);
        seal = Seal(ui, infoText.position, facing);
        if (seal == null)
        {
            root.rotation = infoText.rotation;
            // Without a stamp, the card keeps the info text's rotation and is pushed a tiny
            // distance against facing.
            root.position = position - facing * span * 0.002f;
        }
        else
        {
            var body = seal.transform;
            // Home is where the renderer's bounds centre was when first seen, taken from its saved
            // pivot position plus the current offset from pivot to centre. Repeated calls
            // therefore do not drift.
            var home = SealHome(body).position + (seal.bounds.center - body.position);

            var cardForward = ui.transform.right;
            if (Vector3.Dot(cardForward, facing) < 0f)
                cardForward = -cardForward;
            var cardUp = Vector3.ProjectOnPlane(up, cardForward).normalized;

            root.rotation = Quaternion.LookRotation(cardForward, cardUp);
            // Any part of the card above the stamp's home position along "cardUp" is moved down so
            // the card does not cover the stamp.
            var overlap = Vector3.Dot(position - home, cardUp) - cardHeight / 2f;
            if (overlap > 0f)
                position -= cardUp * overlap;
            // The card's plane is put 6% of span on the -cardForward side of the stamp's home.
            root.position = position - cardForward * (Vector3.Dot(position - home, cardForward) + span * 0.06f);

            var halfDepth = Extent(seal.bounds.size, cardForward) / 2f;
            // Moves the stamp so its bounds centre keeps home's sideways position. In depth, the
            // centre ends up half the stamp's depth plus 0.2% of span on the -cardForward side of
            // the card, so the stamp clears the card's face.
            body.position += home - cardForward * (Vector3.Dot(home - root.position, cardForward) + halfDepth + span * 0.002f) - seal.bounds.center;
        }
        var parent = root.parent.lossyScale;
        // Dividing by the parent's lossyScale gives the card a world scale equal to scale on every
        // axis.
        root.localScale = new Vector3(scale / parent.x, scale / parent.y, scale / parent.z);
    }

    /// <summary>
    /// Builds a 108 by 128 paper texture once. The fixed seed makes the speckle the same every run.
    /// </summary>
    private static Texture2D PaperTexture()
    {
        if (paperTexture != null)
            return paperTexture;
        const int w = 108, h = 128;
        var texture = new Texture2D(w, h);
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        var rnd = new System.Random(1234);
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                // The first noise term changes slowly in x and fast in y, giving horizontal
                // streaks. The second adds finer, even grain.
                var grain = (Mathf.PerlinNoise(x * 0.05f, y * 0.35f) - 0.5f) * 0.06f
                          + (Mathf.PerlinNoise(x * 0.2f, y * 0.2f) - 0.5f) * 0.04f;
                var noise = ((float)rnd.NextDouble() - 0.5f) * 0.03f;
                var edgeDistance = Mathf.Min(Mathf.Min(x, w - 1 - x), Mathf.Min(y, h - 1 - y));
                // Pixels within 7 of an edge darken linearly: 0.12 at the edge, about 0.069 at
                // distance 3, none from 7 inward.
                var border = edgeDistance < 7 ? (7 - edgeDistance) / 7f * 0.12f : 0f;
                var shade = 1f + grain + noise - border;
                texture.SetPixel(x, y, new Color(0.94f * shade, 0.91f * shade, 0.82f * shade, 1f));
            }
        texture.Apply();
        texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return paperTexture = texture;
    }

    /// <summary>
    /// Returns a sibling marker holding the renderer's position from the first call, so later moves
    /// can be undone. Renderers with the same name under one parent share a marker.
    /// </summary>
    private static Transform SealHome(Transform seal)
    {
        var name = "TMC Seal Home " + seal.name;
        var existing = seal.parent.Find(name);
        if (existing != null)
            return existing;
        var home = new GameObject(name).transform;
        home.SetParent(seal.parent, false);
        home.position = seal.position;
        return home;
    }

    /// <summary>
    /// Among renderers under active stamps, picks the one whose bounds reach farthest past the
    /// given point against forward. Returns null when there are no stamps or renderers.
    /// </summary>
    private static Renderer Seal(ContractUI ui, Vector3 plane, Vector3 forward)
    {
        var max = float.MinValue;
        Renderer best = null;
        foreach (var stamp in ui.stamps ?? new Il2CppReferenceArray<GameObject>(0))
        {
            if (stamp == null || !stamp.activeInHierarchy)
                continue;
            foreach (var renderer in stamp.GetComponentsInChildren<Renderer>())
            {
                var bounds = renderer.bounds;
                var extent = Vector3.Dot(bounds.center - plane, -forward) + Extent(bounds.size, forward) / 2f;
                if (extent > max)
                {
                    max = extent;
                    best = renderer;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Length of a box's size projected onto an axis. For example, size (2, 1, 0) along (0.6, 0.8,
    /// 0) gives 1.2 + 0.8 = 2.0.
    /// </summary>
    private static float Extent(Vector3 size, Vector3 axis) =>
        Mathf.Abs(size.x * axis.x) + Mathf.Abs(size.y * axis.y) + Mathf.Abs(size.z * axis.z);

    private const string NoteName = "TMC Note";
    private const string LoadingName = "Circle Dash 2 64px - Stroke 10px";
    /// <summary>
    /// Offset of the badge from the card centre, y up. Create uses it for the Badge text and
    /// Compose for its backing rectangle.
    /// </summary>
    private static readonly Vector2 BadgePos = new(26f, 50f);
    private static readonly Vector2 BadgeSize = new(56f, 24f);
    /// <summary>
    /// Paper size in card units. At PxPerUnit 2 the card texture is 224 by 252 pixels.
    /// </summary>
    private const float PaperW = 112f;
    private const float PaperH = 126f;
    private const int PxPerUnit = 2;

    /// <summary>
    /// Static state shared by all cards and held for the whole run: the single note and the lazily
    /// built sprite, material and texture.
    /// </summary>
    private static Transform note;
    private static Sprite loadingSprite;
    private static bool loadingTried;
    private static Material silhouette;
    private static Texture2D paperTexture;
}
