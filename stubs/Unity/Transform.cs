// Stand-in for UnityEngine.Transform: parent and children, local and world position, rotation and
// scale (composed through the parents), and point conversions between local and world space.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        internal Transform()
        {
        }

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => _parent;

        public Transform root => ReferenceEquals(_parent, null) ? this : _parent.root;

        public int childCount => _children.Count;

        public Vector3 position
        {
            get => ReferenceEquals(_parent, null) ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = ReferenceEquals(_parent, null) ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => ReferenceEquals(_parent, null) ? localRotation : _parent.rotation * localRotation;
            set => localRotation = ReferenceEquals(_parent, null) ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>
        /// Get-only here, while Unity's eulerAngles can also be set.
        /// </summary>
        public Vector3 eulerAngles => rotation.eulerAngles;

        /// <summary>
        /// Multiplies scales axis by axis, ignoring the parents' rotations, while Unity derives
        /// lossyScale from the world matrix. The two agree unless a rotated parent scales its axes
        /// unevenly.
        /// </summary>
        public Vector3 lossyScale => ReferenceEquals(_parent, null)
            ? localScale
            : Vector3.Scale(_parent.lossyScale, localScale);

        /// <summary>
        /// Get-only here, while Unity's forward can also be set.
        /// </summary>
        public Vector3 forward => rotation * Vector3.forward;

        public Transform GetChild(int index)
        {
            return _children[index];
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform current = this; !ReferenceEquals(current, null); current = current._parent)
            {
                if (ReferenceEquals(current, parent))
                {
                    return true;
                }
            }

            return false;
        }

        public void SetParent(Transform parent)
        {
            SetParent(parent, true);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, _parent))
            {
                return;
            }

            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            Vector3 worldScale = lossyScale;
            int sceneHandle = root.gameObject.SceneHandle;

            if (ReferenceEquals(_parent, null))
            {
                EngineWorld.RemoveRoot(gameObject);
            }
            else
            {
                _parent._children.Remove(this);
            }

            _parent = parent;
            if (ReferenceEquals(parent, null))
            {
                gameObject.SceneHandle = sceneHandle;
                EngineWorld.AddRoot(gameObject);
            }
            else
            {
                parent._children.Add(this);
            }

            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                Vector3 parentScale = ReferenceEquals(parent, null) ? Vector3.one : parent.lossyScale;
                localScale = new Vector3(
                    Divide(worldScale.x, parentScale.x),
                    Divide(worldScale.y, parentScale.y),
                    Divide(worldScale.z, parentScale.z));
            }

            EngineWorld.RefreshActivation(gameObject);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, point);
            return ReferenceEquals(_parent, null) ? inParent : _parent.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 inParent = ReferenceEquals(_parent, null) ? point : _parent.InverseTransformPoint(point);
            Vector3 unrotated = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(
                Divide(unrotated.x, localScale.x),
                Divide(unrotated.y, localScale.y),
                Divide(unrotated.z, localScale.z));
        }

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 inParent = localRotation * Vector3.Scale(localScale, vector);
            return ReferenceEquals(_parent, null) ? inParent : _parent.TransformVector(inParent);
        }

        internal List<Transform> Children => _children;

        private static float Divide(float value, float scale)
        {
            return scale == 0f ? 0f : value / scale;
        }
    }
}
