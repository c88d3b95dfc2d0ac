// Stand-in for the game's projectiles: a controller that shows a ghost, impact behaviours and
// the projectile manager that fires them.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Projectile
{
    /// <summary>
    /// Imitates projectile firing and impacts: the manager spawns a prefab on the server, the
    /// controller shows a ghost at start, and each impact goes to every impact behaviour.
    /// </summary>
    public struct ProjectileImpactInfo
    {
        public Collider collider;
        public Vector3 estimatedPointOfImpact;
    }

    public interface IProjectileImpactBehavior
    {
        void OnProjectileImpact(ProjectileImpactInfo impactInfo);
    }

    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public float damage;
    }

    public class ProjectileController : NetworkBehaviour
    {
        public GameObject ghostPrefab;
        public GameObject owner;
        public GameObject ghost;

        /// <summary>Shows the ghost (the projectile's visible part) when there is one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Start()
        {
            GameObject ghostObject = ghostPrefab;
            if (ghostObject)
            {
                ghost = Instantiate(ghostObject, transform.position, transform.rotation);
            }
        }

        private void OnDestroy()
        {
            if (ghost) Destroy(ghost);
        }

        /// <summary>Stand-in for a collision: every impact behaviour of the projectile hears of it.</summary>
        public void Impact(ProjectileImpactInfo impactInfo)
        {
            foreach (IProjectileImpactBehavior behavior in GetComponents<IProjectileImpactBehavior>()) behavior.OnProjectileImpact(impactInfo);
        }
    }

    public class ProjectileInstantiateDeployableOnImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        public GameObject deployablePrefab;
        public int deployed;

        [MethodImpl(MethodImplOptions.NoInlining)]
        void IProjectileImpactBehavior.OnProjectileImpact(ProjectileImpactInfo impactInfo)
        {
            deployed++;
            if (deployablePrefab) NetworkServer.Spawn(Instantiate(deployablePrefab, impactInfo.estimatedPointOfImpact, Quaternion.identity));
        }
    }

    public class ProjectileManager : MonoBehaviour
    {
        public static ProjectileManager instance { get; private set; }
        private void Awake() => instance = this;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FireProjectile(FireProjectileInfo fireProjectileInfo)
        {
            // Off the server this just returns and the damage field goes unused, whereas the game
            // forwards client requests to the server and applies the damage to the projectile.
            if (!NetworkServer.active || !fireProjectileInfo.projectilePrefab) return;
            GameObject projectile = Instantiate(fireProjectileInfo.projectilePrefab, fireProjectileInfo.position, fireProjectileInfo.rotation);
            ProjectileController controller = projectile.GetComponent<ProjectileController>();
            if (controller) controller.owner = fireProjectileInfo.owner;
            NetworkServer.Spawn(projectile);
        }
    }
}
