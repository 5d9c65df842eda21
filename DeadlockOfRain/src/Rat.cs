/*
 * Places one ground runner's GameObject and switches its single mesh renderer on or off. Run snaps
 * the runner to ground found by a downward raycast that it repeats only every three or four
 * frames, and hides the runner whenever the latest probe found nothing. Pose places and shows it
 * at a given spot and rotation with no ground check. Clip, Rate, Speed and Phase are only stored
 * here.
 */
using RoR2;
using UnityEngine;

namespace DeadlockOfRain
{
    // A cheap ground runner drawn from a single mesh. It probes the ground only every few frames and hides while it has none under it.
    public sealed class Rat
    {
        public GameObject Go;
        public MeshFilter Filter;
        public MeshRenderer Renderer;
        public int Clip;
        public float Phase;
        public float Speed;
        public bool Hidden;
        public float GroundY;
        public bool OnGround;
        public int RayFrame;
        public Vector3 Pos;
        public float Rate = 1f;
        public float Size = 1f;
        public Vector3 GroundNormal = Vector3.up;
        public Vector3 Facing = Vector3.forward;

        public bool Run(Vector3 at, Vector3 dir, float speed, float refY, float maxDrop = 6f)
        {
            // RayFrame starts at 0, so the first call always probes.
            if (Time.frameCount >= RayFrame)
            {
                // Staggered so a crowd doesn't probe on the same frame.
                RayFrame = Time.frameCount + 3 + (int)(Random.value * 2f);
                // The ray runs from 2.5 above refY to maxDrop below it: with refY 10 and maxDrop
                // 6, from 12.5 down to 4.
                OnGround = Physics.Raycast(new Vector3(at.x, refY + 2.5f, at.z), Vector3.down, out var ground, 2.5f + maxDrop, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
                if (OnGround)
                {
                    GroundY = ground.point.y;
                    GroundNormal = ground.normal;
                }
            }
            at.y = OnGround ? GroundY : refY;
            dir.y = 0f;
            // A zero direction keeps the previous facing.
            if (dir.sqrMagnitude > 0.0001f)
            {
                Facing = dir.normalized;
            }
            Pos = at;
            Speed = speed;
            Clip = 0;
            // Speed 5 gives rate 1, and anything under speed 1.5 is held at 0.3.
            Rate = Mathf.Max(0.3f, speed / 5f);
            Show(OnGround);
            if (!Hidden)
            {
                // Projecting the facing onto the ground plane tilts the runner with the slope, and
                // the flat facing is used when the two are nearly parallel.
                var along = Vector3.ProjectOnPlane(Facing, GroundNormal);
                Go.transform.SetPositionAndRotation(at, Quaternion.LookRotation(along.sqrMagnitude > 0.0001f ? along : Facing, GroundNormal));
            }
            return OnGround;
        }

        public void Pose(Vector3 at, Quaternion rot, int clip, float rate)
        {
            Pos = at;
            Clip = clip;
            Rate = rate;
            Show(true);
            Go.transform.SetPositionAndRotation(at, rot);
        }

        public void Show(bool on)
        {
            Hidden = !on;
            // The renderer is written only when its state actually changes.
            if (Renderer.enabled != on)
            {
                Renderer.enabled = on;
            }
        }
    }
}
