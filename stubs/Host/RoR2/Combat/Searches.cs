// Plain stand-in for the host game's BullseyeSearch and SphereSearch, with only the members the mod calls. Both look
// among the hurt boxes of the living bodies there are: a bullseye search keeps the main hurt boxes of the teams asked
// for within a distance and a cone from its origin (in sight if asked), sorted as asked; a sphere search keeps the
// hurt boxes on its layers whose body is within its radius, then is filtered and ordered step by step.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public class BullseyeSearch
    {
        public enum SortMode { None, Distance, Angle, DistanceAndAngle }

        public TeamMask teamMaskFilter = TeamMask.all;
        public bool filterByLoS = true;
        public Vector3 searchOrigin;
        public Vector3 searchDirection;
        public float minDistanceFilter;
        public float maxDistanceFilter = float.PositiveInfinity;
        public float maxAngleFilter = 180f;
        public SortMode sortMode = SortMode.Distance;

        struct Candidate { public HurtBox hurtBox; public float distance; public float angle; }
        List<Candidate> candidates = new List<Candidate>();

        public void RefreshCandidates()
        {
            candidates = new List<Candidate>();
            Vector3 dir = searchDirection.sqrMagnitude > 0f ? searchDirection.normalized : Vector3.zero;
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                var hb = body.mainHurtBox;
                if (!hb || !teamMaskFilter.HasTeam(body.teamIndex)) continue;
                Vector3 to = hb.center - searchOrigin;
                float distance = to.magnitude;
                if (distance < minDistanceFilter || distance > maxDistanceFilter) continue;
                float angle = dir == Vector3.zero || distance <= 0f ? 0f : Vector3.Angle(dir, to);
                if (angle > maxAngleFilter) continue;
                if (filterByLoS && distance > 0f &&
                    Physics.Raycast(searchOrigin, to / distance, distance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                candidates.Add(new Candidate { hurtBox = hb, distance = distance, angle = angle });
            }
            switch (sortMode)
            {
                case SortMode.Distance: candidates = candidates.OrderBy(c => c.distance).ToList(); break;
                case SortMode.Angle: candidates = candidates.OrderBy(c => c.angle).ToList(); break;
                case SortMode.DistanceAndAngle: candidates = candidates.OrderBy(c => c.distance * c.angle).ToList(); break;
            }
        }

        // Drops the hurt boxes of that object's body.
        public void FilterOutGameObject(GameObject gameObject)
            => candidates.RemoveAll(c => c.hurtBox.healthComponent && c.hurtBox.healthComponent.gameObject == gameObject);

        public IEnumerable<HurtBox> GetResults() => candidates.Select(c => c.hurtBox).ToList();
    }

    public class SphereSearch
    {
        public Vector3 origin;
        public float radius;
        public LayerMask mask;
        public QueryTriggerInteraction queryTriggerInteraction;

        List<HurtBox> candidates = new List<HurtBox>();

        // The hurt boxes on the mask's layers of every living body whose core is within the radius.
        public SphereSearch RefreshCandidates()
        {
            candidates = new List<HurtBox>();
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || !body.healthComponent || !body.healthComponent.alive) continue;
                if ((body.corePosition - origin).magnitude - body.radius > radius) continue;
                var model = body.modelLocator ? body.modelLocator.modelTransform : null;
                var group = model ? model.GetComponent<HurtBoxGroup>() : null;
                var boxes = group ? group.hurtBoxes : new[] { body.mainHurtBox };
                foreach (var hb in boxes)
                    if (hb && hb.gameObject.activeInHierarchy && (mask.value & (1 << hb.gameObject.layer)) != 0) candidates.Add(hb);
            }
            return this;
        }

        public SphereSearch FilterCandidatesByHurtBoxTeam(TeamMask teamMask)
        {
            candidates.RemoveAll(h => !teamMask.HasTeam(h.teamIndex));
            return this;
        }

        // One hurt box per body.
        public SphereSearch FilterCandidatesByDistinctHurtBoxEntities()
        {
            var seen = new HashSet<HealthComponent>();
            candidates = candidates.Where(h => h.healthComponent && seen.Add(h.healthComponent)).ToList();
            return this;
        }

        public SphereSearch OrderCandidatesByDistance()
        {
            candidates = candidates.OrderBy(h => (h.center - origin).sqrMagnitude).ToList();
            return this;
        }

        public void GetHurtBoxes(List<HurtBox> dest) => dest.AddRange(candidates);
    }
}
