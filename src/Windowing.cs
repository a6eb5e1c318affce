/*
 * Tracks a window's open, input-block and fault state apart from Unity, so that repeated or late
 * events cannot unbalance input blocking, and marks chest lids that have loot waiting. InputLease
 * calls its change callback with true or false only on a real transition. WindowSession opens,
 * closes and guards window bodies through one lease, and once a guarded body throws, the session
 * stays faulted and refuses further opens and bodies. ChestVisual runs every frame on a chest
 * object: it asks the plugin to query nearby managed chests and reads the latest view. When loot
 * is waiting, it fits the lid once, then tints it through the material manager, outlines it with a
 * line renderer, or both, and undoes both whenever the marker should not show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HearthShare
{
    /// <summary>
    /// A single window can, across its open, use, and close journey, be opened,
    /// released, opened again, and still receive a close the game had not yet
    /// delivered. The verbs here are total: none of them may be replayed into
    /// exhausting a reference count.
    /// </summary>
    public sealed class InputLease
    {
        /// <summary>
        /// Called with true to block input and with false to release it.
        /// </summary>
        readonly Action<bool> change;
        /// <summary>
        /// Mirrors the last value successfully passed to change.
        /// </summary>
        bool held;

        public InputLease(Action<bool> change) { this.change = change; }

        public bool Held { get { return held; } }

        /// <summary>Acquire this lease. A repeated acquire is absorbed, so it releases exactly once.</summary>
        public void Acquire()
        {
            if (held) return;
            // change runs before held is set, so if it throws, held stays false and a later
            // Acquire tries again.
            change(true);
            held = true;
        }

        /// <summary>Release this lease. A repeated release is ignored.</summary>
        public void Release()
        {
            if (!held) return;
            // Likewise, a release that throws leaves held true, so Release can be called again.
            change(false);
            held = false;
        }
    }

    /// <summary>
    /// Owns a window's open, input-lease, and fault state, so used, repeated, and stale
    /// sequences are all expressible and testable without Unity.
    /// </summary>
    public sealed class WindowSession
    {
        /// <summary>
        /// One lease per session, so a session blocks input at most once however many opens and
        /// closes arrive.
        /// </summary>
        readonly InputLease lease;
        bool open;
        /// <summary>
        /// Set by Guard or GuardGui when a body throws; nothing in this class clears it.
        /// </summary>
        bool faulted;

        public WindowSession(Action<bool> block) { lease = new InputLease(block); }

        public bool IsOpen { get { return open; } }
        public bool InputHeld { get { return lease.Held; } }
        public bool Faulted { get { return faulted; } }

        /// <summary>
        /// Open this session and acquire this lease. <paramref name="setup"/> runs ONLY on a fresh
        /// open, so an already-open session or a faulted one cannot lock input.
        /// If it throws, the session is closed and the lease released again.
        /// </summary>
        public bool TryOpen(Action setup)
        {
            // Returns false without touching the lease or calling setup when the session is
            // already open or faulted.
            if (open || faulted) return false;
            // open is set before the lease is taken, so the Close in the catch block resets both.
            open = true;
            try
            {
                lease.Acquire();
                setup();
                return true;
            }
            catch
            {
                // Close releases the lease only if Acquire got as far as holding it, and the
                // exception is then rethrown unchanged.
                Close();
                throw;
            }
        }

        /// <summary>
        /// Close this session and release this lease. Repeated or stale events are absorbed.
        /// </summary>
        public void Close()
        {
            // Both steps can repeat safely, so a late close after another close changes nothing.
            open = false;
            lease.Release();
        }

        /// <summary>
        /// Disable this session and release this lease, used when a window's GameObject is hidden.
        /// </summary>
        public void Disable()
        {
            // This has the same effect as Close and does not mark the session faulted, so it can
            // be opened again.
            Close();
        }

        /// <summary>
        /// Run a body whose fault must not escape. A fault closes this session and is reported;
        /// once faulted, this body and every later one refuse.
        /// </summary>
        public bool Guard(Action body, Action<Exception> report)
        {
            if (faulted) return false;
            try { body(); return true; }
            catch (Exception e)
            {
                // The window is closed and marked faulted before report runs, so it stays closed
                // and refusing even if report throws.
                Close();
                faulted = true;
                report(e);
                return false;
            }
        }

        /// <summary>
        /// Run a window's GUI body and convert an exception into a closed, faulted window, UNLESS
        /// <paramref name="isControlFlow"/> recognises it as the GUI's own control flow, which must propagate.
        /// </summary>
        /// <param name="body">The GUI body under guard.</param>
        /// <param name="isControlFlow">Whether a thrown exception is control flow, which must re-throw.</param>
        /// <param name="report">Called once, with the fault, after this window is closed.</param>
        public void GuardGui(Action body, Func<Exception, bool> isControlFlow, Action<Exception> report)
        {
            // A faulted window's GUI body is skipped without any report.
            if (faulted) return;
            try { body(); }
            catch (Exception e)
            {
                // Control-flow exceptions are rethrown before anything else, leaving the session
                // open and not faulted.
                if (isControlFlow(e)) throw;
                Close();
                faulted = true;
                report(e);
            }
        }
    }

    /// <summary>
    /// Marks a managed chest's lid with a tint and/or an outline while it has loot waiting
    /// for the local player.
    /// </summary>
    public sealed class ChestVisual : MonoBehaviour
    {
        /// <summary>
        /// Read once in Start; while it is null, Update only hides the marker.
        /// </summary>
        Container chest;
        /// <summary>
        /// Created by Outline on first use and destroyed in OnDestroy.
        /// </summary>
        LineRenderer outline;
        Material material;
        /// <summary>
        /// unscaledTime at which the next query to the plugin may go out.
        /// </summary>
        float nextQuery;
        /// <summary>
        /// Lid bounds in this chest's local space, set by Fit and used for the outline corners.
        /// </summary>
        Bounds lidBounds;
        /// <summary>
        /// Fit runs once per component, so later changes to the chest's renderers do not move the
        /// marker.
        /// </summary>
        bool fitted;
        /// <summary>
        /// True only after Tint has set material values, so Untint resets only what was set.
        /// </summary>
        bool tinted;
        /// <summary>
        /// GameObjects whose materials receive the tint.
        /// </summary>
        readonly List<GameObject> lid = new List<GameObject>();
        /// <summary>
        /// Static, so each chest label is written to the diagnostic log once per process.
        /// </summary>
        static readonly HashSet<string> described = new HashSet<string>();

        void Start() { chest = GetComponent<Container>(); }

        // Enabled mesh renderers, skipping those that only appear in LODs above 0.
        List<MeshRenderer> Visible()
        {
            // Renderers on inactive objects are excluded, and so are disabled ones and those
            // without a mesh filter or mesh.
            List<MeshRenderer> drawn = GetComponentsInChildren<MeshRenderer>(false)
                .Where(r => r.enabled && r.GetComponent<MeshFilter>() != null && r.GetComponent<MeshFilter>().sharedMesh != null)
                .ToList();
            // Only the first LODGroup found under the chest is considered.
            LODGroup group = GetComponentInChildren<LODGroup>();
            if (group != null)
            {
                LOD[] lods = group.GetLODs();
                if (lods.Length != 0)
                {
                    // Renderers listed in LOD 0 always stay, even if a lower LOD also lists them;
                    // those listed only in higher LODs are dropped, and renderers in no LOD are
                    // kept.
                    var lod0 = new HashSet<Renderer>(lods[0].renderers.Where(r => r != null));
                    var lower = new HashSet<Renderer>(lods.Skip(1).SelectMany(l => l.renderers)
                        .Where(r => r != null && !lod0.Contains(r)));
                    drawn = drawn.Where(r => !lower.Contains(r)).ToList();
                }
            }
            return drawn;
        }

        // A renderer's mesh bounds expressed in this chest's local space.
        Bounds Local(MeshRenderer r)
        {
            Bounds mesh = r.GetComponent<MeshFilter>().sharedMesh.bounds;
            Bounds b = default(Bounds);
            bool first = true;
            // All eight corners of the mesh box are carried through the part's transform into
            // chest space and wrapped, so the result encloses a rotated or scaled part on axes
            // aligned with the chest.
            for (int i = 0; i < 2; i++)
                for (int j = 0; j < 2; j++)
                    for (int k = 0; k < 2; k++)
                    {
                        Vector3 corner = new Vector3(i == 0 ? mesh.min.x : mesh.max.x,
                            j == 0 ? mesh.min.y : mesh.max.y, k == 0 ? mesh.min.z : mesh.max.z);
                        Vector3 p = transform.InverseTransformPoint(r.transform.TransformPoint(corner));
                        if (first) { b = new Bounds(p, Vector3.zero); first = false; }
                        else b.Encapsulate(p);
                    }
            return b;
        }

        static bool Named(MeshRenderer r)
        {
            string s = (r.name + " " + r.GetComponent<MeshFilter>().sharedMesh.name).ToLowerInvariant();
            // The match is on substrings, ignoring case, over the renderer and mesh names joined
            // together.
            return s.Contains("lid") || s.Contains("top");
        }

        // Lid parts are picked by name, else the highest of the wide parts, else the whole mesh.
        void Fit()
        {
            fitted = true;
            lid.Clear();

            List<MeshRenderer> drawn = Visible();

            List<MeshRenderer> named = drawn.Where(Named).ToList();
            List<MeshRenderer> pick;
            string how;

            if (named.Count > 0)
            {
                pick = named;
                how = "named lid";
            }
            else if (drawn.Count > 1)
            {
                // Only keep parts about as wide as the widest one, then take the highest of them.
                float widest = drawn.Max(r => Local(r).size.x * Local(r).size.z);
                // For example, if the widest footprint (x times z) is 1.0, parts with a footprint
                // of at least 0.4 qualify, and the one whose top is highest is picked; the widest
                // part always qualifies, so First cannot fail, and this branch picks a single
                // part.
                pick = new List<MeshRenderer> { drawn.Where(r => Local(r).size.x * Local(r).size.z >= widest * 0.4f).OrderByDescending(r => Local(r).max.y).First() };
                how = "highest wide part";
            }
            else
            {
                pick = drawn;
                // With no drawn renderer, pick is empty and the fixed fallback box below is used.
                how = drawn.Count == 1 ? "single mesh (whole chest)" : "none";
            }

            lid.AddRange(pick.Select(r => r.gameObject).Distinct());

            bool first = true;
            foreach (var r in pick)
            {
                Bounds b = Local(r);
                if (first) { lidBounds = b; first = false; }
                else lidBounds.Encapsulate(b);
            }
            // The fallback box is in chest-local units, centred above the chest's origin.
            if (first) lidBounds = new Bounds(new Vector3(0, 0.45f, 0), new Vector3(1.1f, 0.8f, 0.65f));

            string label = gameObject.name.Replace("(Clone)", "").Trim();
            // Add returns false for a label already seen, so the listing below is skipped.
            if (described.Add(label))
                Plugin.Diagnostic("HearthShare marker fit for " + label + ": " + how + "\n" +
                    string.Join("\n", GetComponentsInChildren<MeshRenderer>(true).Select(r =>
                    {
                        MeshFilter f = r.GetComponent<MeshFilter>();
                        Bounds b = f != null && f.sharedMesh != null ? Local(r) : default(Bounds);
                        // The listing covers every renderer, including inactive ones, and flags
                        // the picked parts with an arrow.
                        return "  " + Path(r.transform) + " mesh=" + (f != null && f.sharedMesh ? f.sharedMesh.name : "-") +
                            " active=" + r.gameObject.activeInHierarchy + " enabled=" + r.enabled +
                            " center=" + b.center.ToString("F2") + " size=" + b.size.ToString("F2") +
                            (pick.Contains(r) ? "  <= LID" : "");
                    })));
        }

        string Path(Transform t)
        {
            var s = new List<string>();
            // The path is relative to this chest; the chest itself gives ".".
            while (t != null && t != transform) { s.Insert(0, t.name); t = t.parent; }
            return s.Count == 0 ? "." : string.Join("/", s);
        }

        void Update()
        {
            Plugin plugin = Plugin.Instance;
            Player player = Player.m_localPlayer;
            // Any missing piece hides the marker, and no query goes out.
            if (plugin == null || chest == null || !Plugin.Managed(chest) || player == null)
            {
                Hide();
                return;
            }

            float d = Vector3.Distance(transform.position, player.transform.position);
            Response view = plugin.View(chest);
            // Query nearby chests every second until a view arrives, then every three seconds.
            if (d <= 16 && Time.unscaledTime >= nextQuery && plugin.Query(chest))
                nextQuery = Time.unscaledTime + (view == null ? 1f : 3f);
            if (d > 12) { Hide(); return; }

            // Nothing shows when glow is off, no view has arrived, or the chest was opened and is
            // empty; an unopened chest shows even with no items listed.
            if (!plugin.Glow || view == null || view.Opened && view.Items.Count == 0)
            {
                Hide();
                return;
            }
            // The lid is fitted only the first time a marker is needed.
            if (!fitted) Fit();

            // pulse swings between 0 and 1 on scaled game time, one cycle about every 3.14
            // seconds.
            float pulse = 0.5f + Mathf.Sin(Time.time * 2) * 0.5f;
            // Green for an opened chest with items left, amber for an unopened one.
            Color source = view.Opened
                ? new Color(0.45f, 1.00f, 0.55f)
                : new Color(1.00f, 0.78f, 0.25f);
            // "Outline" draws only the outline, "Tint" only the tint, any other setting both.
            string marker = plugin.Marker;

            if (marker != "Outline")
            {
                // An opened chest glows at a steady 0.22 of the source colour; an unopened one
                // pulses from 0.18 to 0.40.
                Color emission = source * (view.Opened ? 0.22f : 0.18f + 0.22f * pulse);
                Tint(view.Opened ? new Color(0.75f, 1.00f, 0.80f) : new Color(1.00f, 0.88f, 0.55f), emission);
            }
            else Untint();

            float brightness = plugin.OutlineBrightness;
            if (marker != "Tint")
            {
                // brightness scales colour and alpha alike; before scaling, alpha is 0.95 when
                // opened and pulses from 0.75 to 0.95 when unopened.
                Color color = new Color(source.r * brightness, source.g * brightness, source.b * brightness,
                    (view.Opened ? 0.95f : 0.75f + 0.2f * pulse) * brightness);
                Outline(color);
            }
            else if (outline != null) outline.enabled = false;
        }

        void Tint(Color albedo, Color emission)
        {
            // Without a material manager, nothing is set and tinted stays false.
            if (MaterialMan.instance == null) return;
            foreach (GameObject g in lid)
            {
                if (g == null) continue;
                MaterialMan.instance.SetValue(g, ShaderProps._Color, albedo);
                MaterialMan.instance.SetValue(g, ShaderProps._EmissionColor, emission);
            }
            tinted = true;
        }

        void Untint()
        {
            if (!tinted) return;
            tinted = false;
            if (MaterialMan.instance == null) return;
            foreach (GameObject g in lid)
            {
                if (g == null) continue;
                MaterialMan.instance.ResetValue(g, ShaderProps._Color);
                MaterialMan.instance.ResetValue(g, ShaderProps._EmissionColor);
            }
        }

        void Outline(Color color)
        {
            if (outline == null)
            {
                Shader shader = Shader.Find("Sprites/Default");
                // With no shader found, no outline is built, and the next frame tries again.
                if (shader == null) return;
                material = new Material(shader);
                var lineObject = new GameObject("HearthShare Personal Lid Outline");
                // Parented without keeping world position, so the local positions below line up
                // with lidBounds.
                lineObject.transform.SetParent(transform, false);
                outline = lineObject.AddComponent<LineRenderer>();
                outline.material = material;
                outline.useWorldSpace = false;
                outline.loop = true;
                outline.positionCount = 4;
                outline.startWidth = outline.endWidth = 0.03f;
                outline.numCornerVertices = 5;
                outline.numCapVertices = 4;
                outline.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                outline.receiveShadows = false;
                // The lid's own footprint, slightly inset and a hair above it, from the SAME bounds
                // Fit just picked as the lid.
                float x0 = lidBounds.min.x + 0.03f, x1 = lidBounds.max.x - 0.03f;
                float z0 = lidBounds.min.z + 0.03f, z1 = lidBounds.max.z - 0.03f;
                float y = lidBounds.max.y + 0.005f;
                outline.SetPositions(new [] { new Vector3(x0, y, z0), new Vector3(x1, y, z0), new Vector3(x1, y, z1), new Vector3(x0, y, z1) });
            }
            outline.startColor = outline.endColor = color;
            outline.enabled = true;
        }

        void Hide()
        {
            Untint();
            if (outline != null) outline.enabled = false;
        }

        /// <summary>
        /// Disabling the component clears the tint and hides the outline.
        /// </summary>
        void OnDisable() { Hide(); }

        void OnDestroy()
        {
            Untint();
            // The line object and its material were created by this component, so both are
            // destroyed with it.
            if (outline != null) Destroy(outline.gameObject);
            if (material != null) Destroy(material);
        }
    }
}
