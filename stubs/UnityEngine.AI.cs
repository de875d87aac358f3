// Stand-in for Unity's navigation module (UnityEngine.AIModule): the whole world counts as navmesh, so
// a sampled point is the point itself and a path is the straight line to its end. An agent walks that
// line in its Update at its speed, turning toward where it goes, and stops within stoppingDistance.
namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position, normal;
        public float distance;
        public int mask;
        public bool hit;
    }

    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public class NavMeshPath
    {
        internal Vector3[] cornerArray = new Vector3[0];
        public Vector3[] corners => (Vector3[])cornerArray.Clone();
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>The source point is on the navmesh: hit.position is the point itself.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0f, mask = 1, hit = true };
            return true;
        }

        /// <summary>A straight path: its corners are the start and the end.</summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) throw new System.ArgumentNullException(nameof(path));
            path.cornerArray = new[] { sourcePosition, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        Vector3 goal;
        bool following;

        public float speed = 3.5f;
        public float angularSpeed = 120f;
        public float stoppingDistance;
        public float radius = 0.5f;
        public bool isStopped;
        public bool updateRotation = true;
        public Vector3 velocity;

        /// <summary>On the navmesh while enabled on an active object.</summary>
        public bool isOnNavMesh => isActiveAndEnabled;

        public Vector3 destination
        {
            get => following ? goal : transform.position;
            set => SetDestination(value);
        }


        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.");
                return false;
            }
            goal = target;
            following = true;
            return true;
        }

        public void ResetPath()
        {
            following = false;
            velocity = Vector3.zero;
        }

        /// <summary>Moves the object to the position at once; the path is dropped.</summary>
        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            following = false;
            velocity = Vector3.zero;
            return true;
        }

        void OnDisable()
        {
            following = false;
            velocity = Vector3.zero;
        }

        void Update()
        {
            float dt = Time.deltaTime;
            if (!following || isStopped || dt <= 0f) { velocity = Vector3.zero; return; }
            var pos = transform.position;
            var to = goal - pos;
            float dist = to.magnitude;
            float step = Mathf.Min(speed * dt, Mathf.Max(0f, dist - stoppingDistance));
            if (step <= 0f) { velocity = Vector3.zero; return; }
            var dir = to / dist;
            transform.position = pos + dir * step;
            velocity = dir * (step / dt);
            var flat = new Vector3(dir.x, 0f, dir.z);
            if (updateRotation && flat.sqrMagnitude > 1e-6f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
        }
    }
}
