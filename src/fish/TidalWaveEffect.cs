/*
 * A wave object that travels horizontally over the water surface and pushes the boat at most once.
 * Launch creates it and boosts the ocean swell for 4 seconds. Each FixedUpdate moves it, tests the
 * boat on the server, emits a line of splashes every 0.075 s, and destroys it after it has covered
 * its range. A stack level clamped to 1–3 scales speed, range, width and push.
 */
using UnityEngine;
using FishNet;
using FishVsHunters.match;

namespace FishVsHunters.fish;

/// <summary>Ola: onda que avanza sobre el agua y empuja al barco una vez.</summary>
internal sealed class TidalWaveEffect : MonoBehaviour
{
    private Vector3 _dir;
    private Vector3 _pos;
    private float _travelled;
    private float _speed;
    private float _range;
    private float _halfWidth;
    private float _vfxAt;
    private int _stack;
    private bool _boatHit;

    internal static void Launch(Vector3 origin, Vector3 forward, int stack)
    {
        var fx = new GameObject("FVH_TidalWave").AddComponent<TidalWaveEffect>();
        fx.Init(origin, forward, stack);
        // The swell uses the unclamped stack: stack 2 gives a 20× multiplier.
        OceanSwell.Boost(10f + stack * 5f, 4f);
    }

    private void Init(Vector3 origin, Vector3 forward, int stack)
    {
        _dir = Vector3.ProjectOnPlane(forward, Vector3.up).normalized;
        // A nearly vertical forward projects to almost zero length, so world forward is used
        // instead.
        if (_dir.sqrMagnitude < 0.01f) _dir = Vector3.forward;
        _stack = Mathf.Clamp(stack, 1, 3);
        // Stack 1 gives speed 21, range 185 and half-width 31, which is about 8.8 s of travel.
        // Stack 3 gives 27, 255 and 49.
        _speed = 18f + _stack * 3f;
        _range = 150f + _stack * 35f;
        _halfWidth = 22f + _stack * 9f;
        _pos = origin + _dir * 8f;
        _pos.y = WaterManager.GetWaterHeight(_pos) + 2f;
        transform.SetPositionAndRotation(_pos, Quaternion.LookRotation(_dir));
        try { VFXManager.Play("WaterExplosion", _pos, _dir); } catch { }
    }

    private void FixedUpdate()
    {
        var step = _speed * Time.fixedDeltaTime;
        _pos += _dir * step;
        _travelled += step;
        _pos.y = WaterManager.GetWaterHeight(_pos) + 2f;
        transform.position = _pos;

        // Only the server applies the push, and _boatHit limits it to one per wave.
        if (!_boatHit && InstanceFinder.IsServerStarted)
        {
            var boat = BoatManager.Boat;
            var rig = boat != null ? boat.HiddenPhysicsRig : null;
            if (rig != null)
            {
                // In the wave's local frame x is lateral, z is along travel and y is vertical. The
                // hit box is 2×halfWidth wide, 10 deep and 36 tall.
                var local = transform.InverseTransformPoint(rig.worldCenterOfMass);
                if (Mathf.Abs(local.x) <= _halfWidth && Mathf.Abs(local.z) <= 5f && Mathf.Abs(local.y) <= 18f)
                {
                    _boatHit = true;
                    // VelocityChange ignores mass. At stack 1 the boat gains 13 along the wave's
                    // travel direction and 17 upward.
                    rig.AddForce(_dir * (10f + _stack * 3f) + Vector3.up * (12f + _stack * 5f), ForceMode.VelocityChange);
                    // The axis is horizontal and perpendicular to travel, so the torque pitches
                    // the boat about its side-to-side axis.
                    rig.AddTorque(Vector3.Cross(_dir, Vector3.up) * (5f + _stack * 2f), ForceMode.VelocityChange);
                }
            }
        }
        if (Time.time >= _vfxAt)
        {
            _vfxAt = Time.time + 0.075f;
            var side = Vector3.Cross(Vector3.up, _dir).normalized;
            var n = 14 + _stack * 4;
            for (var i = 0; i < n; i++)
            {
                // lat runs evenly from -1 to 1. At stack 1, n is 18, so 18 splashes span 62 m.
                var lat = n == 1 ? 0f : ((float)i / (n - 1)) * 2f - 1f;
                var p = _pos + side * (lat * _halfWidth);
                p.y = WaterManager.GetWaterHeight(p);
                try { VFXManager.Play("WaterSplash", p, Vector3.up); } catch { }
            }
            try { VFXManager.Play("WaterExplosion", _pos, _dir); } catch { }
        }
        if (_travelled >= _range)
            Destroy(gameObject);
    }
}
