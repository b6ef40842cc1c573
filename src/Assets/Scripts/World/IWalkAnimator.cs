using UnityEngine;

namespace QuataZo.World
{
    /// <summary>Anything that animates a walker from its movement input (the overworld feeds it each frame).</summary>
    public interface IWalkAnimator
    {
        void SetMove(Vector2 move);
    }
}
