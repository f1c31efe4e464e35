using UnityEngine;

namespace LeastCount.View;

/// <summary>A damped spring: <see cref="Step"/> pulls <see cref="Value"/> toward a target, and a
/// kick to <see cref="Velocity"/> makes it overshoot and settle.</summary>
public struct Spring
{
    /// <summary>
    /// A default spring sits at zero with no velocity, so callers seed `Value` before the first
    /// step.
    /// </summary>
    public float Value, Velocity;

    public void Step(float target, float stiffness, float damping, float dt)
    {
        // Steps of at most 1/120 s keep a stiff spring steady through a slow frame.
        for (float left = Mathf.Min(dt, 0.25f); left > 0; left -= 1f / 120f)
        {
            // The last substep may be shorter. For example, a dt of 0.05 gives six steps of 1/120.
            // Time past 0.25 s is dropped, so a long hitch does not fling the spring.
            float h = Mathf.Min(left, 1f / 120f);
            // Velocity is updated first and the new velocity moves the value (semi-implicit
            // Euler), which keeps a stiff spring from gaining energy.
            Velocity += (stiffness * (target - Value) - damping * Velocity) * h;
            Value += Velocity * h;
        }
    }
}
