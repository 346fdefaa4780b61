using BoplFixedMath;

namespace BelteVo {
    /// One real physics surface belonging to a destructible Rooty root map.
    public sealed class RootTerrainPart : MonoUpdatable, ICollisionCallback {
        /// <summary>
        /// Looked up again in Bind and reused on destroy, so the callback is unregistered from the
        /// same shape it was registered on.
        /// </summary>
        DPhysicsRoundedRect shape;
        public RootTerrain Owner { get; private set; }
        public Vec2 LocalCenter { get; private set; }

        public void SetCenter(Vec2 center) { LocalCenter = center; }

        void Awake() { Updater.RegisterUpdatable(this); }
        public override void Init() { }

        public override void UpdateSim(Fix dt) {
            StickyRoundedRectangle picture = GetComponent<StickyRoundedRectangle>();
            // Sets the part's visual tile kinematic each step. It is skipped once the tile is
            // destroyed, so a broken part never has stale state written back.
            if (picture != null && !picture.IsDestroyed) PlatformPhysics.Kinematic(picture);
        }

        public void Bind(RootTerrain owner) { Bind(owner, Vec2.zero); }
        /// <summary>
        /// Copies the tile's HierarchyNumber onto this updatable. Requires both the rounded rect
        /// shape and the sticky rectangle on the same object, or this throws on null.
        /// </summary>
        public void Bind(RootTerrain owner, Vec2 localCenter) {
            Owner = owner;
            LocalCenter = localCenter;
            shape = GetComponent<DPhysicsRoundedRect>();
            HierarchyNumber = GetComponent<StickyRoundedRectangle>().HierarchyNumber;
            shape.RegisterCollisionCallback(this);
            // The source tile spent its lifetime growing.  Clone parts are
            // spawned directly, so the inherited animation would leave a
            // static terrarium square attached to the finished vines.
            GrowOnStart grow = GetComponent<GrowOnStart>();
            if (grow != null) Updater.DestroyFix(grow);
        }

        public void OnCollide(CollisionInformation collision) {
            // Every part sends its hits to one owner, so damage stays in the shared grid rather
            // than in per-part state. Hits that arrive before Bind are dropped.
            if (Owner != null) Owner.Collision(collision);
        }

        void LateUpdate() {
            StickyRoundedRectangle picture = GetComponent<StickyRoundedRectangle>();
            // Runs after the game's own renderer update, so the native tile sprite stays hidden
            // every frame even if the game turns it back on.
            if (picture != null && !picture.IsDestroyed) picture.GetSpriteRenderer().enabled = false;
        }

        void OnDestroy() {
            // Marks the updatable destroyed first, so the updater stops stepping it. The shape may
            // already be gone during scene teardown, hence the check.
            IsDestroyed = true;
            if (shape != null && !shape.IsDestroyed) shape.UnRegisterCollisionCallback(this);
        }
    }
}
