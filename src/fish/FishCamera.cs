/*
 * Drives the view while a fish is possessed. Initialize borrows the player's camera, seeds yaw and
 * pitch from its current angles and disables the player's camera controller. Each LateUpdate turns
 * mouse motion and scroll into orbit angles and zoom, places the shared camera behind the target,
 * pulls it in front of level geometry and smooths its movement. Cleanup restores the controller's
 * earlier enabled state, unless a different fish is now the local one. Without a player camera,
 * nothing runs.
 */
using FishVsHunters.match;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FishVsHunters.fish;

/// Third-person camera bound to the possessed fish. Disables the player's PlayerCamera while possessing and
/// restores it on release.
internal class FishCamera : MonoBehaviour
{
    private Transform _target;
    private FishController _controller;
    private PlayerCamera _humanCamera;
    private Camera _cam;
    private bool _hadHumanCameraEnabled;
    private float _pitch;
    private float _zoom = 1.0f;

    public float Yaw { get; private set; }
    public float Pitch => _pitch;
    public Vector3 Forward => Quaternion.Euler(_pitch, Yaw, 0f) * Vector3.forward;
    public Vector3 Right => Quaternion.Euler(0f, Yaw, 0f) * Vector3.right;

    public void Initialize(Transform target, Player humanPlayer, FishController controller)
    {
        _target = target;
        _controller = controller;
        _humanCamera = humanPlayer != null ? humanPlayer.Camera : null;
        if (_humanCamera == null)
            return;

        _cam = _humanCamera.Cam;
        var euler = _cam.transform.eulerAngles;
        Yaw = euler.y;
        _pitch = NormalizePitch(euler.x);

        // Saved so Cleanup restores whatever state the player camera had before possession, rather
        // than forcing it on.
        _hadHumanCameraEnabled = _humanCamera.enabled;
        _humanCamera.enabled = false;
    }

    public void Cleanup()
    {
        if (_humanCamera == null)
            return;
        if (MatchController.LocalFishController != null && MatchController.LocalFishController != _controller)
            return; // Don't override the camera of a different fish.
        _humanCamera.enabled = _hadHumanCameraEnabled;
    }

    /// <summary>
    /// Converts Unity's 0–360 Euler angle to a signed one so the pitch clamp works, e.g. 350
    /// becomes -10 while 30 stays 30.
    /// </summary>
    private static float NormalizePitch(float x) => x > 180f ? x - 360f : x;

    private void LateUpdate()
    {
        if (_cam == null || _target == null)
            return;

        // Switched off again every frame so the player camera stays off while this code drives the
        // shared Camera.
        if (_humanCamera != null && _humanCamera.enabled)
            _humanCamera.enabled = false;

        var mouse = Mouse.current;
        if (mouse != null)
        {
            var delta = mouse.delta.ReadValue();
            Yaw += delta.x * Config.CameraSensitivity.Value;
            _pitch -= delta.y * Config.CameraSensitivity.Value;
            _pitch = Mathf.Clamp(_pitch, Config.CameraMinPitch.Value, Config.CameraMaxPitch.Value);

            var scrollY = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(scrollY) > 0.01f)
                _zoom = Mathf.Clamp(_zoom - Mathf.Sign(scrollY) * 0.1f, 0.55f, 1.35f);
        }

        // Height and distance grow with fish size, so a scale of 2 doubles both.
        var scale = _controller != null ? _controller.Stats.Scale : 1f;
        var rotation = Quaternion.Euler(_pitch, Yaw, 0f);
        var focus = _target.position + Vector3.up * (Config.CameraHeight.Value * scale);
        var offset = rotation * Vector3.back * (Config.CameraDistance.Value * scale * _zoom);

        var offsetDistance = offset.magnitude;
        // Casts from the focus point toward the camera against the level layer. On a hit the
        // camera sits 0.3 short of it but at least 0.5 out, e.g. a hit at 2.0 gives 1.7.
        if (offsetDistance > 0.01f && Physics.Raycast(focus, offset / offsetDistance, out var hit, offsetDistance, GameInfo.LevelLayer))
            offset = offset / offsetDistance * Mathf.Max(0.5f, hit.distance - 0.3f);

        var desired = focus + offset;
        Vector3 position;
        // The first frame snaps into place so SmoothDamp does not sweep in from the player
        // camera's old position.
        if (!_havePos)
        {
            position = desired;
            _havePos = true;
        }
        else
        {
            position = Vector3.SmoothDamp(_cam.transform.position, desired, ref _posVelocity, Config.CameraPositionSmoothTime.Value);
        }
        _cam.transform.SetPositionAndRotation(position, rotation);
    }

    private Vector3 _posVelocity;
    private bool _havePos;
}
