/*
 * Shifts every color in a spawned effect toward green: particle colors and gradients, light
 * colors, and each renderer material's color and texture properties. Colors and gradients are
 * hue-rotated through the Shift overloads. Textures are instead rebuilt by Greened, which swaps
 * their red and green channels and caches the result per source texture, so repeated effects reuse
 * one copy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DynamiteLauncher;

/// <summary>
/// Recolors explosion effects by rotating their hues, working on instanced materials so the game's own assets are left untouched.
/// </summary>
internal static class ExplosionRecolor
{
    /// <summary>
    /// A quarter turn in Unity's 0 to 1 hue range: hue 0.1 becomes 0.35, and hue 0.9 wraps to 0.15
    /// through the modulo in Shift.
    /// </summary>
    private const float GreenHueShift = 90f / 360f;

    /// <summary>
    /// Keyed by the original texture, so each source is converted once for all later effects.
    /// </summary>
    private static readonly Dictionary<Texture, Texture> GreenTextures = [];

    /// <summary>
    /// 4,194,304 pixels, which is 2048 by 2048 or 4096 by 1024; anything larger keeps its original
    /// colors.
    /// </summary>
    private const int MaxTexturePixels = 1024 * 1024 * 4;

    internal static void Apply(GameObject effect)
    {
        foreach (ParticleSystem system in effect.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = system.main;
            main.startColor = Shift(main.startColor);

            var colorOverLifetime = system.colorOverLifetime;

            // The module's color is only replaced when it is enabled.
            if (colorOverLifetime.enabled)
            {
                colorOverLifetime.color = Shift(colorOverLifetime.color);
            }

            var colorBySpeed = system.colorBySpeed;

            if (colorBySpeed.enabled)
            {
                colorBySpeed.color = Shift(colorBySpeed.color);
            }

            var trails = system.trails;

            if (trails.enabled)
            {
                trails.colorOverLifetime = Shift(trails.colorOverLifetime);
                trails.colorOverTrail = Shift(trails.colorOverTrail);
            }
        }

        foreach (Light light in effect.GetComponentsInChildren<Light>(true))
        {
            light.color = Shift(light.color);
        }

        foreach (Renderer renderer in effect.GetComponentsInChildren<Renderer>(true))
        {
            // Each material is rewritten in place through SetColor and SetTexture.
            foreach (Material material in renderer.materials)
            {
                RecolorMaterial(material);
            }
        }
    }

    private static void RecolorMaterial(Material material)
    {
        Shader shader = material.shader;

        for (int i = 0; i < shader.GetPropertyCount(); i++)
        {
            string name = shader.GetPropertyName(i);

            // Properties the shader declares but the material does not report are skipped.
            if (!material.HasProperty(name))
            {
                continue;
            }

            switch (shader.GetPropertyType(i))
            {
                case ShaderPropertyType.Color:
                    material.SetColor(name, Shift(material.GetColor(name)));
                    break;
                case ShaderPropertyType.Texture:
                    if (name.Contains("Bump") || name.Contains("Normal"))
                    {
                        break; // Normal maps encode direction, not color.
                    }

                    // Only 2D textures are converted; any other texture type keeps its original
                    // colors.
                    if (material.GetTexture(name) is Texture2D texture)
                    {
                        material.SetTexture(name, Greened(texture));
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// Returns a green copy of a texture, read back from the GPU since the source need not be
    /// CPU-readable.
    /// </summary>
    private static Texture Greened(Texture2D source)
    {
        if (GreenTextures.TryGetValue(source, out Texture existing))
        {
            return existing;
        }

        // Oversized textures are not cached, so the size test runs again on every call.
        if (source.width * source.height > MaxTexturePixels)
        {
            return source;
        }

        RenderTexture render = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        // ReadPixels reads from the active render texture. The previous target is kept before Blit,
        // which makes its own target the active one, and restored right after, so later rendering
        // in the frame is not affected.
        RenderTexture previous = RenderTexture.active;
        Graphics.Blit(source, render);

        RenderTexture.active = render;

        // No mipmaps, so the copy is exactly the pixel data read back.
        Texture2D readable = new(source.width, source.height, TextureFormat.RGBA32, false);
        readable.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);

        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(render);

        // Only red and green are swapped, with blue and alpha kept: (255, 80, 0) becomes (80, 255,
        // 0).
        Color32[] pixels = readable.GetPixels32();

        for (int i = 0; i < pixels.Length; i++)
        {
            (pixels[i].r, pixels[i].g) = (pixels[i].g, pixels[i].r);
        }

        readable.SetPixels32(pixels);
        // Uploads the edited pixels so the GPU samples the green version.
        readable.Apply();

        GreenTextures[source] = readable;
        return readable;
    }

    private static Color Shift(Color color)
    {
        Color.RGBToHSV(color, out float hue, out float saturation, out float value);
        // The final true keeps HDR values above 1, so bright emissive colors stay bright.
        Color shifted = Color.HSVToRGB((hue + GreenHueShift) % 1f, saturation, value, true);
        // The HSV round trip drops alpha, so it is copied back from the input.
        shifted.a = color.a;
        return shifted;
    }

    private static Gradient Shift(Gradient gradient)
    {
        GradientColorKey[] keys = gradient.colorKeys;

        for (int i = 0; i < keys.Length; i++)
        {
            keys[i].color = Shift(keys[i].color);
        }

        // A new gradient receives the shifted color keys, with alpha keys unchanged.
        Gradient shifted = new();
        shifted.SetKeys(keys, gradient.alphaKeys);
        return shifted;
    }

    private static ParticleSystem.MinMaxGradient Shift(ParticleSystem.MinMaxGradient source)
    {
        // The RandomColor case is built from the gradient, so its mode is set back afterwards.
        return source.mode switch
        {
            ParticleSystemGradientMode.Color => new ParticleSystem.MinMaxGradient(Shift(source.color)),
            ParticleSystemGradientMode.TwoColors => new ParticleSystem.MinMaxGradient(Shift(source.colorMin), Shift(source.colorMax)),
            ParticleSystemGradientMode.Gradient => new ParticleSystem.MinMaxGradient(Shift(source.gradient)),
            ParticleSystemGradientMode.TwoGradients => new ParticleSystem.MinMaxGradient(Shift(source.gradientMin), Shift(source.gradientMax)),
            ParticleSystemGradientMode.RandomColor => new ParticleSystem.MinMaxGradient(Shift(source.gradient)) { mode = ParticleSystemGradientMode.RandomColor },
            _ => source,
        };
    }
}
