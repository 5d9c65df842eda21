// Stand-in for the host game's hurt boxes (the colliders a body is hit through, each pointing at its HealthComponent)
// and hit boxes (the volumes a melee attack hits with), with their groups on the model.
using UnityEngine;

namespace RoR2
{
    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak, Barrier }

        public HealthComponent healthComponent;
        public bool isBullseye;
        public bool isSniperTarget;
        public DamageModifier damageModifier;
        public HurtBoxGroup hurtBoxGroup;
        public short indexInGroup = -1;
        Collider col;

        public Collider collider => col ? col : col = GetComponent<Collider>();
        public TeamIndex teamIndex => healthComponent && healthComponent.body && healthComponent.body.teamComponent ? healthComponent.body.teamComponent.teamIndex : TeamIndex.None;
        public Vector3 center => collider ? collider.bounds.center : transform.position;
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
        int deactivations;

        public int hurtBoxesDeactivatorCounter
        {
            get => deactivations;
            set
            {
                bool was = deactivations <= 0, now = value <= 0;
                deactivations = value;
                if (was != now) SetHurtboxesActive(now);
            }
        }

        public void SetHurtboxesActive(bool active)
        {
            foreach (var hb in hurtBoxes) if (hb) hb.gameObject.SetActive(active);
        }
    }

    public class HitBox : MonoBehaviour { }

    public class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = new HitBox[0];
    }
}
