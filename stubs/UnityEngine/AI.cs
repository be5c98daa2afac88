// Stand-in for the Unity engine: navigation. There is no nav mesh: every sampled point is on it, every path is complete
// and an agent walks straight to its destination.
namespace UnityEngine.AI
{
    public static partial class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, distance = 0f, hit = maxDistance >= 0f, mask = areaMask };
            return hit.hit;
        }
    }

    public partial struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
        public int mask { get; set; }
    }

    public sealed partial class NavMeshPath
    {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
        public Vector3[] corners { get; internal set; } = new Vector3[0];
    }

    public partial class NavMeshAgent
    {
        private Vector3 destinationValue;

        public int areaMask { get; set; } = NavMesh.AllAreas;
        public Vector3 velocity { get; set; }
        public float speed { get; set; } = 3.5f;
        public bool isStopped { get; set; }
        public bool hasPath { get; private set; }
        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;

        public Vector3 destination
        {
            get => hasPath ? destinationValue : transform.position;
            set => SetDestination(value);
        }

        public bool SetDestination(Vector3 target)
        {
            destinationValue = target;
            hasPath = true;
            return true;
        }

        public void ResetPath() => hasPath = false;

        // Each frame every live agent with a path goes toward its destination at its speed; it arrives and stops there.
        internal static void Step(float deltaTime)
        {
            foreach (Object o in World.Snapshot())
                if (o is NavMeshAgent agent && !agent.m_Destroyed && agent.isActiveAndEnabled && World.IsLive(agent.gameObject))
                    agent.Walk(deltaTime);
        }

        private void Walk(float deltaTime)
        {
            Vector3 way = destinationValue - transform.position;
            if (!hasPath || isStopped || deltaTime <= 0f)
            {
                velocity = Vector3.zero;
                return;
            }
            if (way.magnitude <= speed * deltaTime)
            {
                transform.position = destinationValue;
                velocity = Vector3.zero;
                hasPath = false;
                return;
            }
            velocity = way.normalized * speed;
            transform.position += velocity * deltaTime;
        }

        // A straight, complete path from the agent to the target.
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path)
        {
            path.corners = new[] { transform.position, targetPosition };
            path.status = NavMeshPathStatus.PathComplete;
            return true;
        }
    }
}
