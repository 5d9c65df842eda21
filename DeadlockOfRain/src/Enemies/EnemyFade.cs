using RoR2;
using UnityEngine;

namespace DeadlockOfRain.Enemies;

/// <summary>
/// Takes over a dead enemy's model so the corpse falls as a RAGDOLL — a rigidbody and
/// capsule shoved away from the attacker — then, once it has settled, sinks through the
/// floor while the model fades out.
/// </summary>
public sealed class EnemyFade : MonoBehaviour
{
    public float Rest  = 1f;
    public float Sink  = 1.2f;
    public float Height = 2f;
    public float Radius = 0.5f;
    /// <summary>World-space shove away from the attacker, direction normalised.</summary>
    public Vector3 Push;
    CharacterModel cm;
    Rigidbody rb;
    CapsuleCollider col;
    float t;
    float still;

    public float Value => cm ? cm.corpseFade : 0f;
    public bool Sinking => sinkT >= 0f;
    float sinkT = -1f;

    void Start()
    {
        cm = GetComponent<CharacterModel>();
        col = gameObject.AddComponent<CapsuleCollider>();
        col.direction = 1;
        col.height    = Height;
        // The radius is capped at half the height so the capsule stays valid.
        col.radius    = Mathf.Min(Radius, Height * 0.5f);
        // Compensate for the model's lossy scale.
        col.center    = transform.InverseTransformVector(Vector3.up * Height * 0.5f);
        col.height    = Height / Mathf.Max(0.001f, transform.lossyScale.y);
        col.radius    = col.radius / Mathf.Max(0.001f, transform.lossyScale.x);
        gameObject.layer = LayerIndex.ragdoll.intVal;
        rb = gameObject.AddComponent<Rigidbody>();
        rb.mass         = 60f;
        rb.drag         = 0.4f;
        rb.angularDrag  = 1.5f;
        rb.interpolation = RigidbodyInterpolation.Interpolate;
        rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
        // A push that is too small gets a random direction. It is flattened, and a purely vertical
        // result becomes forward.
        Vector3 away = Push.sqrMagnitude > 0.01f ? Push : Random.onUnitSphere;
        away.y = 0f;
        away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
        rb.AddForce(away * 2.5f + Vector3.up * 1.5f, ForceMode.VelocityChange);
        rb.AddTorque(Vector3.Cross(Vector3.up, away) * 4f, ForceMode.VelocityChange);
    }

    void Update()
    {
        t += Time.deltaTime;
        if (sinkT < 0f)
        {
            // The first 0.4 s never counts as rest, so the launch itself isn't mistaken for
            // settling.
            bool rest = rb && rb.velocity.sqrMagnitude < 0.05f && rb.angularVelocity.sqrMagnitude < 0.05f && t > 0.4f;
            still = rest ? still + Time.deltaTime : 0f;
            if (still >= Rest || t > Rest + 3f)     // settle; cap the wait on a vertical drop / endless floor
            {
                sinkT = 0f;
                // Kinematic with no collisions, so the corpse can be moved straight down through
                // the floor.
                if (rb) { rb.isKinematic = true; rb.detectCollisions = false; }
                if (col) col.enabled = false;
            }
            return;
        }
        sinkT += Time.deltaTime;
        // Sinks Height × 0.6 over Sink seconds: with 2 and 1.2, that is 1.2 m at 1 m/s.
        transform.position += Vector3.down * (Height * 0.6f / Mathf.Max(0.05f, Sink)) * Time.deltaTime;
        if (cm) cm.corpseFade = Mathf.Clamp01(1f - sinkT / Mathf.Max(0.05f, Sink));
        // Destroyed 0.05 s after the fade reaches zero.
        if (sinkT >= Sink + 0.05f) Destroy(gameObject);
    }
}
