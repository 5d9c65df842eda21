// Stand-in for the resource-format library's entity helpers: walking entity lumps (with their child lumps)
// and finding a model's physics.
using System.Collections.Generic;
using System.Numerics;
using ValveResourceFormat.IO;
using ValveResourceFormat.ResourceTypes;

namespace ValveResourceFormat.Renderer.Entities
{
    public static class EntityLumpTraversal
    {
        public readonly record struct TraversedEntity(EntityLump.Entity Entity, Matrix4x4 ParentTransform);

        /// <summary>The lump's entities, then those of its child lumps (read through the loader), all under <paramref name="parent"/>.</summary>
        public static IEnumerable<TraversedEntity> EnumerateEntities(EntityLump lump, GameFileLoader loader, Matrix4x4 parent)
        {
            foreach (var e in lump.Entities) yield return new TraversedEntity(e, parent);
            foreach (var child in lump.ChildLumps)
                if (loader.LoadFileCompiled(child)?.DataBlock is EntityLump childLump)
                    foreach (var t in EnumerateEntities(childLump, loader, parent)) yield return t;
        }
    }
}

namespace ValveResourceFormat.Renderer
{
    public static class EntityCollider
    {
        /// <summary>The model's own PHYS block, else the first referenced physics resource that loads; null when none.</summary>
        public static PhysAggregateData LoadPhysics(Model model, GameFileLoader loader)
        {
            if (model.Resource?.GetBlockByType(BlockType.PHYS) is PhysAggregateData own) return own;
            foreach (var path in model.ReferencedPhysics)
                if (loader.LoadFileCompiled(path)?.DataBlock is PhysAggregateData phys) return phys;
            return null;
        }
    }
}
