/*
 * Temporarily scales the water's wave heights, both two static WaterManager fields reached by
 * reflection and the matching water material floats, then puts them back. OceanSwell creates one
 * driver object on demand and keeps it across scene loads. Each Boost on the driver captures the
 * originals only at the start of an active period, scales from them and sets the restore time.
 * Update restores the values once that time passes. Reset restores immediately, destroys the
 * driver and removes every live TidalWaveEffect.
 */
using HarmonyLib;
using UnityEngine;

namespace FishVsHunters.fish;

internal static class OceanSwell
{
    /// <summary>
    /// A single driver, created lazily by the first Boost and cleared by Reset.
    /// </summary>
    private static OceanSwellDriver _driver;
    internal static void Reset()
    {
        if (_driver != null)
        {
            // Restoring first means OnDestroy, which runs later, finds _active false and does
            // nothing.
            _driver.ResetNow();
            Object.Destroy(_driver.gameObject);
            _driver = null;
        }
        foreach (var fx in Object.FindObjectsByType<TidalWaveEffect>())
            Object.Destroy(fx.gameObject);
    }

    internal static void Boost(float multiplier, float seconds)
    {
        if (_driver == null)
        {
            var go = new GameObject("FVH_OceanSwell");
            Object.DontDestroyOnLoad(go);
            _driver = go.AddComponent<OceanSwellDriver>();
        }
        _driver.Boost(multiplier, seconds);
    }
}

/// <summary>Amplifica temporalmente la altura de las olas del agua. Se restaura al terminar.</summary>
internal sealed class OceanSwellDriver : MonoBehaviour
{
    /// <summary>
    /// Fields and Props are paired by index: entry i is wave i's static field and its shader
    /// property.
    /// </summary>
    private static readonly string[] Fields = { "_waveHeight1", "_waveHeight2" };
    private static readonly string[] Props = { "_Wave_Height_1", "_Wave_Height_2" };
    private readonly float[] _originalStatic = new float[2];
    private readonly float[] _originalMaterial = new float[2];
    private Material _material;
    private bool _active;
    private float _restoreAt;

    internal void Boost(float multiplier, float seconds)
    {
        // The material is looked up again on each boost rather than cached from an earlier call.
        _material = GetWaterMaterial();
        // Originals are captured only when not already boosted, so stacked boosts scale the true
        // originals. With an original of 1, Boost(15) gives 15 and a following Boost(20) gives 20,
        // not 300.
        if (!_active)
        {
            for (var i = 0; i < 2; i++)
            {
                var f = AccessTools.Field(typeof(WaterManager), Fields[i]);
                _originalStatic[i] = f != null ? (float)f.GetValue(null) : 0f;
                // If the material lacks the property, the static value is kept as its original,
                // and Restore skips that property anyway.
                _originalMaterial[i] = _material != null && _material.HasProperty(Props[i]) ? _material.GetFloat(Props[i]) : _originalStatic[i];
            }
            _active = true;
        }
        for (var i = 0; i < 2; i++)
        {
            AccessTools.Field(typeof(WaterManager), Fields[i])?.SetValue(null, _originalStatic[i] * multiplier);
            if (_material != null && _material.HasProperty(Props[i]))
                _material.SetFloat(Props[i], _originalMaterial[i] * multiplier);
        }
        // Each boost replaces the restore time, so a later call can shorten or extend the active
        // period.
        _restoreAt = Time.time + seconds;
    }

    private void Update()
    {
        if (_active && Time.time >= _restoreAt) Restore();
    }

    internal void ResetNow() { if (_active) Restore(); }

    private void OnDestroy() { if (_active) Restore(); }

    private void Restore()
    {
        for (var i = 0; i < 2; i++)
        {
            AccessTools.Field(typeof(WaterManager), Fields[i])?.SetValue(null, _originalStatic[i]);
            if (_material != null && _material.HasProperty(Props[i]))
                _material.SetFloat(Props[i], _originalMaterial[i]);
        }
        _active = false;
    }

    /// <summary>
    /// Reads the WaterManager singleton's material by reflection. Any exception or missing piece
    /// yields null, and then only the static fields are scaled.
    /// </summary>
    private static Material GetWaterMaterial()
    {
        try
        {
            var instance = AccessTools.Field(typeof(WaterManager), "_instance")?.GetValue(null);
            return instance == null ? null : AccessTools.Field(typeof(WaterManager), "_waterMat")?.GetValue(instance) as Material;
        }
        catch { return null; }
    }
}
