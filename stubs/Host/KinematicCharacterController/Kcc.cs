// Stand-in for the host's character controller library (KinematicCharacterController): the motor component keeps
// its capsule (height, radius, vertical offset) and its grounding; ForceUnground keeps the motor off the ground for
// the given time; SetPosition moves it at once. A BaseCharacterController finds the motor on its own object.
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor : MonoBehaviour
    {
        public float CapsuleRadius = 0.5f;
        public float CapsuleHeight = 2f;
        public float CapsuleYOffset = 1f;

        float ungroundUntil = float.NegativeInfinity;

        public bool MustUnground() => Time.fixedTime < ungroundUntil;

        // Off the ground for `time` seconds from now (a longer hold already set is kept).
        public void ForceUnground(float time = 0.1f) => ungroundUntil = Mathf.Max(ungroundUntil, Time.fixedTime + time);

        // Puts the character at the position at once (there is no interpolation to bypass here).
        public void SetPosition(Vector3 position, bool bypassInterpolation = true) => transform.position = position;
    }

    public abstract class BaseCharacterController : MonoBehaviour
    {
        KinematicCharacterMotor motor;

        public KinematicCharacterMotor Motor
        {
            get => motor ? motor : (motor = GetComponent<KinematicCharacterMotor>());
            set => motor = value;
        }
    }
}
