/*
 * Takes a snapshot of an anchored item's parent, sibling index, position, rotation and scale
 * through IPackAnchor, so it can be seated under a socket with a new pose and later returned by
 * Restore to exactly the captured values.
 */
using CyriBex.Core;
using UnityEngine;
namespace CyriBex.Equipment
{
    public interface IPackAnchor<T> where T : class
    {
        T Parent { get; }
        int Sibling { get; }
        Vector3 Position { get; set; }
        Quaternion Rotation { get; set; }
        Vector3 Scale { get; set; }
        void Reparent(T parent);
        void SetSibling(int index);
    }

    // Records where an anchored item sat and puts it back there later.
    public sealed class PackAnchorState<T> where T : class
    {
        public readonly T Parent;
        public readonly int Sibling;
        public readonly Vector3 Position;
        public readonly Vector3 Scale;
        public readonly Quaternion Rotation;
        /// <summary>
        /// Capture happens here, so construct this before Seat; the readonly fields then keep the
        /// original placement.
        /// </summary>
        public PackAnchorState(IPackAnchor<T> anchor)
        {
            Parent = anchor.Parent; Sibling = anchor.Sibling;
            Position = anchor.Position; Rotation = anchor.Rotation; Scale = anchor.Scale;
        }
        /// <summary>
        /// Uses only its arguments, not the stored snapshot.
        /// </summary>
        public void Seat(IPackAnchor<T> anchor, T socket, Vector3 position, Quaternion rotation, Vector3 scale)
        {
            anchor.Reparent(socket);
            // AFTER the reparent just performed.
            anchor.Position = position;
            anchor.Rotation = rotation;
            anchor.Scale = scale;
        }
        public void Restore(IPackAnchor<T> anchor)
        {
            anchor.Reparent(Parent);
            // Set after reparenting because the sibling index refers to the restored parent's
            // children.
            anchor.SetSibling(Sibling);
            anchor.Position = Position;
            anchor.Rotation = Rotation;
            anchor.Scale = Scale;
        }
    }
}
