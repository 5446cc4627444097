/*
 * Makes a target collection follow a source collection by key: matched targets are updated,
 * unmatched targets are removed and unmatched sources are added. Subclasses supply the key lookups
 * and the three changes, and Sync fixes the order in which they run.
 */
using System.Collections.Generic;
using System.Linq;

namespace Valvarel.RemoteAdministrator.Data
{
    public abstract class Synchronizer<TSource, TTarget, TKey>
    {
        protected abstract TKey GetSourceKey(TSource entity);
        
        protected abstract TKey GetTargetKey(TTarget entity);

        protected abstract TSource FindSource(IEnumerable<TSource> enumerable, TKey key);
        
        protected abstract TTarget FindTarget(IEnumerable<TTarget> enumerable, TKey key);
        
        protected abstract void SyncEntity(TSource source, TTarget target);

        protected abstract void AddEntity(TSource source);
        
        protected abstract void RemoveEntity(TTarget target);

        public void Sync(IEnumerable<TSource> sourceEnumerable, IEnumerable<TTarget> targetEnumerable)
        {
            // The snapshot lets RemoveEntity change the underlying collection while this loop
            // runs. Example: targets A and B with sources B' and C' gives B synced from B', A
            // removed, then C' added.
            var targets = targetEnumerable.ToArray();
            foreach (var target in targets)
            {
                var targetKey = GetTargetKey(target);
                // With duplicate source keys, whichever entry FindSource returns is the one
                // synced.
                var source = FindSource(sourceEnumerable, targetKey);
                
                if (source != null) SyncEntity(source, target);
                else RemoveEntity(target);
            }

            foreach (var source in sourceEnumerable)
            {
                var key = GetSourceKey(source);
                // This reads targetEnumerable, not the snapshot, so whether items added earlier in
                // this loop are found depends on where AddEntity writes.
                var target = FindTarget(targetEnumerable, key);
                
                if (target == null) AddEntity(source);
            }
        }
    }
}
