using UnityEngine;
using Zorro.ControllerSupport;

namespace DynamiteLauncher;

/// <summary>
/// Takes the camera and mouse for the thrower while a guided flare is in flight, so the flare can be steered all the
/// way to its target. The camera rides a short rigid trail behind and above the flare.
/// </summary>
public static class GuidedCamera
{
    /// <summary>
    /// Pitch stops short of ±90 degrees, where yaw stops meaning anything and LookRotation with an
    /// up of Vector3.up degenerates.
    /// </summary>
    private const float MaxPitch = 85f;
    /// <summary>
    /// The flare's sounds play at a tenth of their stored volume, since the camera now sits right
    /// beside them.
    /// </summary>
    private const float FlareSoundFactor = 0.1f;
    private const float CentimetresToMetres = 0.01f;
    private const float PercentToFactor = 0.01f;
    private const float MillisecondsPerSecond = 1000f;

    private static FlareProjectile _flare;
    private static Vector3 _startPosition;
    private static Quaternion _startRotation;
    private static float _blend;
    private static AudioSource[] _sounds;
    private static float[] _soundVolumes;
    private static float _yaw;
    private static float _pitch;
    private static Vector2 _smoothedInput;

    /// <summary>
    /// The camera looks down the body's -Y axis with its top toward the body's +Z, which matches
    /// RotationFor, where body up is -direction.
    /// </summary>
    private static readonly Quaternion MountRotation = Quaternion.LookRotation(Vector3.down, Vector3.forward);

    /// <summary>Whether a guided flare is in flight.</summary>
    public static bool Active => _flare != null;

    public static void Begin(FlareProjectile flare)
    {
        Transform camera = MainCamera.instance.transform;
        _flare = flare;
        _startPosition = camera.position;
        _startRotation = camera.rotation;
        _blend = 0f;
        _smoothedInput = Vector2.zero;
        RestoreSounds();
        RememberSounds(flare);

        // Seeded from the launch direction so the camera continues from it rather than snapping to an angle.
        Vector3 heading = flare.Direction.normalized;
        // Heading (0, 0, 1) gives yaw 0 and heading (1, 0, 0) gives yaw 90. The clamp guards Asin
        // against values that rounding pushes just past ±1.
        _yaw = Mathf.Atan2(heading.x, heading.z) * Mathf.Rad2Deg;
        _pitch = Mathf.Asin(Mathf.Clamp(heading.y, -1f, 1f)) * Mathf.Rad2Deg;
    }

    public static void End(FlareProjectile flare)
    {
        // Only the flare that took the camera can release it, so an unguided or older flare that
        // ends does not cut short a newer one.
        if (_flare == flare)
        {
            _flare = null;
        }
    }

    /// <summary>Drives the camera, aim, and sounds each frame, overriding what the game set just before.</summary>
    internal static void Tick()
    {
        Character character = Character.localCharacter;

        // Gives control back if the flare is gone or the player has died or passed out.
        if (_flare == null || character == null || character.data.dead || character.data.fullyPassedOut)
        {
            RestoreSounds();
            _flare = null;
            return;
        }

        // Unscaled time keeps steering and blending going while the time scale is changed.
        float deltaTime = Time.unscaledDeltaTime;
        Steer(character, deltaTime);
        MuteSounds();
        Mount(deltaTime);
    }

    private static void RememberSounds(FlareProjectile flare)
    {
        _sounds = flare.GetComponentsInChildren<AudioSource>(true);
        _soundVolumes = new float[_sounds.Length];

        for (int i = 0; i < _sounds.Length; i++)
        {
            _soundVolumes[i] = _sounds[i].volume;
        }
    }

    private static void MuteSounds()
    {
        for (int i = 0; i < _sounds.Length; i++)
        {
            if (_sounds[i] != null)
            {
                _sounds[i].volume = _soundVolumes[i] * FlareSoundFactor;
            }
        }
    }

    /// <summary>Puts the last ridden flare's sounds back at their own volume, for a flare that flies on after the camera
    /// leaves it.</summary>
    private static void RestoreSounds()
    {
        for (int i = 0; _sounds != null && i < _sounds.Length; i++)
        {
            if (_sounds[i] != null)
            {
                _sounds[i].volume = _soundVolumes[i];
            }
        }
    }

    /// <summary>The rotation that turns a flare body so a camera mounted on it looks along the flight direction, with
    /// the body's up axis pointing back against it.</summary>
    internal static Quaternion BodyRotation(Vector3 direction)
    {
        return Quaternion.LookRotation(direction, Vector3.up) * Quaternion.Inverse(MountRotation);
    }

    /// <summary>Re-applies the camera after the base game's own LateUpdate, which resets it.</summary>
    private static void Mount(float deltaTime)
    {
        Quaternion flareRotation = BodyRotation(_flare.Direction);

        // The config values are in centimetres, so 30 becomes 0.3 m. In body space Y runs back
        // along the flight and Z runs up.
        Vector3 offset = new Vector3(0f, Plugin.GuidedCameraBack.Value, Plugin.GuidedCameraHeight.Value) * CentimetresToMetres;

        Vector3 mounted = _flare.transform.position + flareRotation * offset;
        Quaternion mountedRotation = flareRotation * MountRotation;

        // The blend time is in milliseconds. At 500 ms and a 60 fps frame of 0.0167 s, each frame
        // adds 0.033, so the camera is fully mounted after about 30 frames.
        _blend = Mathf.Min(1f, _blend + deltaTime * MillisecondsPerSecond / Plugin.GuidedCameraBlendTime.Value);
        float eased = Mathf.SmoothStep(0f, 1f, _blend);

        Transform camera = MainCamera.instance.transform;
        camera.SetPositionAndRotation(
            Vector3.Lerp(_startPosition, mounted, eased),
            Quaternion.Slerp(_startRotation, mountedRotation, eased));
    }


    /// <summary>Turns the flare with the player's look input, using the game's sensitivity and invert settings, and
    /// clamps its pitch short of straight up or down.</summary>
    private static void Steer(Character character, float deltaTime)
    {
        SettingsHandler settings = GameHandler.Instance.SettingsHandler;

        // The game's own sensitivity for whichever input is in use.
        float sensitivity = InputHandler.GetCurrentUsedInputScheme() == InputScheme.KeyboardMouse
            ? settings.GetSetting<MouseSensitivitySetting>().Value
            : settings.GetSetting<ControllerSensitivitySetting>().Value;

        // Sensitivity times turn speed as a percentage. At sensitivity 1 and a turn speed of 50,
        // each unit of look input turns half a degree per frame.
        Vector2 input = character.input.lookInput * sensitivity * Plugin.GuidedTurnSpeed.Value * PercentToFactor;
        input.x *= settings.GetSetting<InvertXSetting>().Value == Zorro.Settings.OffOnMode.OFF ? 1f : -1f;
        input.y *= settings.GetSetting<InvertYSetting>().Value == Zorro.Settings.OffOnMode.OFF ? 1f : -1f;

        // Exponential smoothing, independent of the frame rate.
        _smoothedInput = Vector2.Lerp(_smoothedInput, input, 1f - Mathf.Exp(-Plugin.GuidedTurnSmoothing.Value * deltaTime));

        _yaw += _smoothedInput.x;
        _pitch = Mathf.Clamp(_pitch + _smoothedInput.y, -MaxPitch, MaxPitch);
        // Euler pitch is positive downward, hence the minus. Yaw 0 with pitch 0 gives
        // Vector3.forward.
        _flare.Direction = Quaternion.Euler(-_pitch, _yaw, 0f) * Vector3.forward;
    }
}
