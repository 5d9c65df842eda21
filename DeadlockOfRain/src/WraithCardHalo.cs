/*
 * Shows a card count as a fan of card objects floating over a body's head. Each LateUpdate the
 * authority reads the secondary skill's stock and max and relays them whenever they change; other
 * instances use values given to Set, or default to a full hand. The head transform is found once
 * in the model, the card objects are added or removed to match the count, and the fan is bobbed
 * above the head and turned toward the camera about the vertical only. WraithAura, in the same
 * file, starts a loop effect at the gun hand when full-auto turns on and stops it when it turns
 * off.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace DeadlockOfRain {
    /// <summary>
    /// The Wraith's card count floats above her head as a small fan of cards. The
    /// authority reads her secondary's stock and relays changes, so other clients
    /// show it too.
    /// </summary>
    public sealed class WraithCardHalo : MonoBehaviour {
        private readonly List<GameObject> cards = new List<GameObject>();
        private CharacterBody body;
        private Transform head;
        private GameObject root;
        /// <summary>
        /// A value of -1 means no count is known yet.
        /// </summary>
        private int count = -1;
        private int max = -1;
        /// <summary>
        /// Starting at -1 makes the authority relay on its first frame, because real stock is never
        /// negative.
        /// </summary>
        private int sentCount = -1;
        private int sentMax = -1;
        private const float Above = 0.35f;
        private const float CardScale = 2.4f;
        private const float FanStep = 17f;
        private const float Pivot = 0.55f;

        /// <summary>Card count the halo is showing.</summary>
        public int Shown => count;

        private void Awake() {
            body = GetComponent<CharacterBody>();
        }

        /// <summary>
        /// Overwrites the shown values; on the authority the next LateUpdate replaces them with the
        /// skill's own stock.
        /// </summary>
        public void Set(int c, int m) { count = c; max = m; }

        private void LateUpdate() {
            if (!body) return;
            GenericSkill secondary = body.skillLocator ? body.skillLocator.secondary : null;
            if (body.hasEffectiveAuthority && secondary) {
                count = secondary.stock;
                max = secondary.maxStock;
                if (count != sentCount || max != sentMax) {
                    sentCount = count;
                    sentMax = max;
                    Relay.Cards(body, count, max);
                }
            } else if (count < 0 && secondary) {
                // Before any count has arrived, a non-authority instance shows a full hand.
                max = count = secondary.maxStock;
            }

            if (!head) {
                Transform model = body.modelLocator ? body.modelLocator.modelTransform : null;
                if (!model) return;
                // Inactive children are searched too, and the first transform named exactly "head"
                // is used.
                foreach (Transform t in model.GetComponentsInChildren<Transform>(true)) {
                    if (t.name == "head") { head = t; break; }
                }
                if (!head) return;
            }
            // The root is a separate world object rather than a child of the body, so it is placed
            // every frame and OnDestroy has to remove it.
            if (!root) root = new GameObject("WraithCardHalo");
            bool show = body.healthComponent && body.healthComponent.alive && head.gameObject.activeInHierarchy;
            if (root.activeSelf != show) root.SetActive(show);
            if (!show) return;

            while (cards.Count < count) {
                GameObject card = MakeCard();
                if (!card) break;
                cards.Add(card);
            }
            // Clamping to zero means a count still at -1 removes every card and stops at an empty
            // list instead of reading index -1.
            while (cards.Count > Mathf.Max(0, count)) {
                Vfx.Burst(cards[cards.Count - 1].transform.position, "mat_glow",
                          new Color(0.8f, 0.62f, 1f), 3, 0.3f, 1f, 0.4f, 0.2f);
                Destroy(cards[cards.Count - 1]);
                cards.RemoveAt(cards.Count - 1);
            }

            Camera cam = Camera.main;
            // Without a main camera the fan faces the body's back.
            Vector3 toCam = cam ? cam.transform.position - head.position : -body.transform.forward;
            toCam.y = 0f;
            // A camera straight above the head flattens to almost nothing, so the fan falls back
            // to world forward.
            if (toCam.sqrMagnitude < 0.01f) toCam = Vector3.forward;
            // The bob swings 0.04 either way at 2.2 rad/s, a period of about 2.9 s, so the fan
            // sits 0.31 to 0.39 above the head.
            root.transform.position = head.position + Vector3.up * (Above + Mathf.Sin(Time.time * 2.2f) * 0.04f);
            // The fan faces the camera, turning only about the vertical.
            root.transform.rotation = Quaternion.LookRotation(-toCam.normalized, Vector3.up);
            int n = cards.Count;
            for (int i = 0; i < n; i++) {
                // Angles are symmetric about the middle: three cards get -17, 0 and 17 degrees,
                // and four get -25.5, -8.5, 8.5 and 25.5.
                float angle = (i - (n - 1) * 0.5f) * FanStep;
                Transform t = cards[i].transform;
                // Each card is anchored at its own bottom edge rather than its
                // center, so the fan reads as one held hand instead of a pile.
                t.localRotation = Quaternion.AngleAxis(-angle, Vector3.forward);
                // Every card's bottom point lands at Pivot below the root whatever its angle, and
                // each later card sits 0.01 further along local forward so overlapping cards do
                // not share a plane.
                t.localPosition = t.localRotation * Vector3.up * Pivot
                                  + Vector3.forward * (i * 0.01f) - Vector3.up * Pivot;
            }
        }

        private GameObject MakeCard() {
            GameObject card = new GameObject("card");
            card.transform.SetParent(root.transform, false);
            PropModels.Built built = PropModels.Build("wraith_card_prop");
            if (built != null) {
                Transform r = built.Root.transform;
                r.SetParent(card.transform, false);
                // Turn the mesh so its thinnest axis faces out and its longest
                // stands up, centred on the card.
                MeshFilter mf = built.Root.GetComponentInChildren<MeshFilter>();
                if (mf && mf.sharedMesh) {
                    Vector3 ext = mf.sharedMesh.bounds.size;
                    // Spine is the axis where the mesh is thinnest and width the axis where it is
                    // longest; for a bounds size of (1, 3, 0.1) they are forward and up, which
                    // gives the identity rotation.
                    Vector3 spine = (ext.x <= ext.y && ext.x <= ext.z) ? Vector3.right
                                    : ext.y <= ext.z ? Vector3.up : Vector3.forward;
                    Vector3 width = (ext.x >= ext.y && ext.x >= ext.z) ? Vector3.right
                                    : ext.y >= ext.z ? Vector3.up : Vector3.forward;
                    r.localRotation = Quaternion.Inverse(Quaternion.LookRotation(spine, width));
                    // Recentres the rotated and scaled mesh so the card object sits at the middle
                    // of the mesh bounds.
                    r.localPosition = -(r.localRotation * mf.sharedMesh.bounds.center)
                                      * ModelBuilder.GlobalScale * CardScale;
                }
                r.localScale = Vector3.one * ModelBuilder.GlobalScale * CardScale;
            } else {
                // A plain slab if the prop model can't be built.
                GameObject q = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The slab is only visual, so its collider is removed.
                Destroy(q.GetComponent<Collider>());
                q.transform.SetParent(card.transform, false);
                q.transform.localScale = new Vector3(0.2f, 0.3f, 0.01f);
            }
            Vfx.Play("wraith_card", "halo", card.transform.position, 0.2f, card.transform, null, 0f, 0f);
            return card;
        }

        private void OnDestroy() {
            // The root is not parented to this object, so it would outlive the body without this.
            if (root) Destroy(root);
        }
    }

    /// <summary>
    /// While the gun's full-auto mode is on, the Wraith carries a loop effect at
    /// her gun hand.
    /// </summary>
    public sealed class WraithAura : MonoBehaviour {
        private CharacterBody body;
        private GameObject fx;
        private bool on;

        /// <summary>
        /// Adds at most one aura per body.
        /// </summary>
        public static void Ensure(CharacterBody b) {
            if (b && !b.GetComponent<WraithAura>()) b.gameObject.AddComponent<WraithAura>();
        }

        private void Awake() {
            body = GetComponent<CharacterBody>();
        }

        private void Update() {
            bool full = States.GunState.FullAutoOn(body);
            // Work happens only on a change of mode, so the effect is started and stopped once per
            // toggle.
            if (full == on) return;
            on = full;
            if (on) {
                Transform hand = Fx.Muzzle(body);
                // The effect follows the muzzle transform, or the body when no muzzle is found.
                fx = Vfx.Play("wraith_fullauto", "loop",
                              hand ? hand.position : body.corePosition, 1f,
                              hand ? hand : body.transform, null, 0f, 0f);
            } else {
                Vfx.Stop(fx, 0.8f);
                fx = null;
            }
        }

        private void OnDestroy() {
            Vfx.Stop(fx, 0.3f);
        }
    }
}
