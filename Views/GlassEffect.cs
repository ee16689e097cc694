/*
 * Blends a frosted backdrop with a refracted copy of the desktop, strongest along the rim of a
 * rounded rectangle. TryCreate passes the HLSL through ChromaticEffect.Compile and loads the bytes
 * once per process, caching the PixelShader in static fields. Every instance it returns shares
 * that shader but keeps its own property values. The two Brush properties feed samplers s0 and s1,
 * and the three Point4D properties feed constant registers c0 to c2.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;

using DynamicIsland.Services;

namespace DynamicIsland.Views
{
    /// <summary>The glass of the lens: frosted in the middle so the letters are legible through it, clear towards the rim so
    ///        the desktop bends around it. <c>Input</c> is the frosted lens backdrop, <c>Clear</c> is a live copy of the
    ///        desktop behind it, and the lens bends the clear copy inwards along its own edge.</summary>
    public sealed class GlassEffect : ShaderEffect
    {
        /// <summary>
        /// geo is (width, height, inset, corner radius) in pixels, and d is the signed distance to
        /// that inset rounded rectangle, negative inside. lens.x is how far inside the rim the lens
        /// reaches, lens.y the bend and lens.z the colour fringe (both in pixels, turned into uv by
        /// dividing by size), and lens.w the saturation kept. With the default lens.x of 14, a
        /// pixel 7 px inside the rim gives k = 0.5, which stays 0.5 after the smoothstep, so the
        /// clear copy shifts 4.5 px along the normal. Pixels outside the shape clamp to k = 1, and
        /// alpha is always 1.
        /// </summary>
        private const string Hlsl = """

            sampler2D input : register(s0);
            sampler2D clear : register(s1);
            float4 geo : register(c0);
            float4 lens : register(c1);
            float4 light : register(c2);

            float sdRound(float2 p, float2 h, float r)
            {
                float2 q = abs(p) - h + r;
                return length(max(q, 0)) + min(max(q.x, q.y), 0) - r;
            }

            float4 main(float2 uv : TEXCOORD) : COLOR
            {
                float2 size = geo.xy;
                float2 p = uv * size - size * 0.5;
                float2 h = size * 0.5 - geo.z;
                float d = sdRound(p, h, geo.w);

                // the outward normal of the nearest edge (the SDF's gradient)
                float e = 1.0;
                float2 n = float2(sdRound(p + float2(e, 0), h, geo.w) - sdRound(p - float2(e, 0), h, geo.w),
                                  sdRound(p + float2(0, e), h, geo.w) - sdRound(p - float2(0, e), h, geo.w));
                n = n / max(length(n), 1e-4);

                // 1 at the rim, easing to 0 a lens-width inside: a thick lens only along the edge
                float k = saturate(1.0 + d / lens.x);
                k = k * k * (3.0 - 2.0 * k);
                float2 bend = n * k * lens.y / size;
                float2 fringe = n * k * k * lens.z / size;

                // frosted in the middle; towards the rim the glass turns clear and bends the desktop behind it
                float3 frost = tex2D(input, uv).rgb;
                float r = tex2D(clear, uv + bend + fringe).r;
                float g = tex2D(clear, uv + bend).g;
                float b = tex2D(clear, uv + bend - fringe).b;
                float3 c = lerp(frost, float3(r, g, b), k * 0.9);

                float l = dot(c, float3(0.299, 0.587, 0.114));
                c = lerp(float3(l, l, l), c, lens.w);

                // a hairline of light along the rim, brighter where the edge faces the light
                float rim = saturate(1.0 - abs(d + 1.2) / 1.4);
                float facing = saturate(dot(n, light.xy) * 0.6 + 0.4);   // light.xy points towards the light
                c += rim * facing * light.z;
                // and the lens itself catches a little of it
                c += k * facing * light.z * 0.14;

                return float4(c, 1.0);
            }
            """;
        /// <summary>
        /// Stays null if compilation threw, so TryCreate keeps returning null.
        /// </summary>
        private static PixelShader? _shader;
        /// <summary>
        /// Set before the attempt, so compilation is tried once, whether it succeeds or fails.
        /// </summary>
        private static bool _tried;

        /// <summary>
        /// The index must match the shader's register(s0), and the index on the next line its
        /// register(s1).
        /// </summary>
        public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty("Input", typeof(GlassEffect), 0);
        public static readonly DependencyProperty ClearProperty = RegisterPixelShaderSamplerProperty("Clear", typeof(GlassEffect), 1);

        /// <summary>
        /// The callback index selects the constant register, here c0, which is geo. The default is
        /// a 100 × 100 box with an 18 px inset and a 26 px corner radius.
        /// </summary>
        public static readonly DependencyProperty GeometryProperty = DependencyProperty.Register(
            nameof(Geometry), typeof(Point4D), typeof(GlassEffect),
            new UIPropertyMetadata(new Point4D(100, 100, 18, 26), PixelShaderConstantCallback(0)));
        public static readonly DependencyProperty LensProperty = DependencyProperty.Register(
            nameof(Lens), typeof(Point4D), typeof(GlassEffect),
            new UIPropertyMetadata(new Point4D(14, 9, 1.5, 1.3), PixelShaderConstantCallback(1)));
        /// <summary>
        /// The x and y values are the light direction compared against the edge normal, and z is
        /// its brightness added to the rim.
        /// </summary>
        public static readonly DependencyProperty LightProperty = DependencyProperty.Register(
            nameof(Light), typeof(Point4D), typeof(GlassEffect),
            new UIPropertyMetadata(new Point4D(-0.45, -0.9, 0.35, 0), PixelShaderConstantCallback(2)));

        public Brush? Input
        {
            get => (Brush?)GetValue(InputProperty);
            set => SetValue(InputProperty, value);
        }
        public Brush? Clear
        {
            get => (Brush?)GetValue(ClearProperty);
            set => SetValue(ClearProperty, value);
        }
        public Point4D Geometry
        {
            get => (Point4D)GetValue(GeometryProperty);
            set => SetValue(GeometryProperty, value);
        }
        public Point4D Lens
        {
            get => (Point4D)GetValue(LensProperty);
            set => SetValue(LensProperty, value);
        }
        public Point4D Light
        {
            get => (Point4D)GetValue(LightProperty);
            set => SetValue(LightProperty, value);
        }

        /// <summary>
        /// Pushes every property once, so the defaults reach the shader registers before any
        /// property is set.
        /// </summary>
        private GlassEffect(PixelShader shader)
        {
            PixelShader = shader;
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(ClearProperty);
            UpdateShaderValue(GeometryProperty);
            UpdateShaderValue(LensProperty);
            UpdateShaderValue(LightProperty);
        }

        /// <summary>null when the shader can't be built - callers fall back to the plain frost.</summary>
        public static GlassEffect? TryCreate()
        {
            if (!_tried)
            {
                _tried = true;
                try
                {
                    var shader = new PixelShader();
                    // The shader reads compiled bytecode from the stream, so Compile must return
                    // bytes built for the ps_3_0 profile named here.
                    shader.SetStreamSource(new MemoryStream(ChromaticEffect.Compile(Hlsl, "main", "ps_3_0")));
                    _shader = shader;
                }
                catch (Exception ex)
                {
                    // The failure is logged rather than thrown, so callers see only null.
                    Log.Write("glass shader: " + ex.Message);
                }
            }
            // A new instance on each call lets each lens carry its own geometry while sharing one
            // compiled shader.
            return _shader == null ? null : new GlassEffect(_shader);
        }
    }
}
