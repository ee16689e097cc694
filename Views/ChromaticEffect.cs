/*
 * Builds a chromatic fringe effect by compiling a small HLSL pixel shader once, on first request,
 * and sharing the result with every effect made afterwards. The shader samples the input at the
 * pixel and at an offset of (amount, amount × 0.25) in both directions. It takes red from the
 * forward sample, blue from the backward one, green from the centre, and alpha as the largest of
 * the three. TryCreate returns null for good once that first compile has failed.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace DynamicIsland.Views;

/// <summary>
/// Chromatic fringe pixel shader. The HLSL is compiled at run time through
/// d3dcompiler_47 to ps_2_0; when that fails, <see cref="TryCreate"/> returns null.
/// The caller provides the strength through <see cref="Amount"/>.
/// </summary>
public sealed class ChromaticEffect : ShaderEffect
{
    /// <summary>
    /// Offsets are in texture coordinates. For example, Amount 0.02 reads red at (+0.02, +0.005)
    /// and blue at (−0.02, −0.005). Taking the max alpha keeps the shifted fringes visible past the
    /// content's own edges.
    /// </summary>
    const string Hlsl = "\n" +
        "sampler2D input : register(s0);\n" +
        "float amount : register(c0);\n" +
        "float4 main(float2 uv : TEXCOORD) : COLOR\n" +
        "{\n" +
        "    float2 d = float2(amount, amount * 0.25);\n" +
        "    float4 c = tex2D(input, uv);\n" +
        "    float4 r = tex2D(input, uv + d);\n" +
        "    float4 b = tex2D(input, uv - d);\n" +
        "    float a = max(c.a, max(r.a, b.a));\n" +
        "    return float4(r.r, c.g, b.b, a);\n" +
        "}";

    const uint D3DCOMPILE_OPTIMIZATION_LEVEL3 = 1u << 15;

    /// <summary>
    /// Only the two methods after IUnknown are declared, in vtable order, which COM interop depends
    /// on. PreserveSig returns the raw pointer and size instead of treating them as HRESULTs.
    /// </summary>
    [ComImport, Guid("8BA5FB08-5195-40e2-AC58-0D989C3A0102"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface ID3DBlob
    {
        [MethodImpl(MethodImplOptions.PreserveSig)] nint GetBufferPointer();
        [MethodImpl(MethodImplOptions.PreserveSig)] nint GetBufferSize();
    }

    // Optional dependency: when d3dcompiler_47 isn't on the box, the entry point
    // doesn't resolve — which only happens on first touch. Shader falls back.
    [DllImport("d3dcompiler_47.dll", EntryPoint = "D3DCompile", CallingConvention = CallingConvention.StdCall)]
    static extern int D3DCompile(
        byte[] srcData,
        nint srcDataSize,
        [MarshalAs(UnmanagedType.LPStr)] string sourceName,
        nint defines, nint include,
        [MarshalAs(UnmanagedType.LPStr)] string entryPoint,
        [MarshalAs(UnmanagedType.LPStr)] string target,
        uint flags1, uint flags2,
        out ID3DBlob code, out ID3DBlob errors);

    /// <summary>
    /// Static state is shared by all instances. _tried means only the first TryCreate call attempts
    /// compilation, whether it succeeds or not.
    /// </summary>
    static PixelShader? _shader;
    static bool _tried;

    internal static byte[] Compile(string source, string entry, string target)
    {
        var bytes = System.Text.Encoding.ASCII.GetBytes(source);
        int hr = D3DCompile(bytes, bytes.Length, "chromatic", nint.Zero, nint.Zero,
            entry, target, D3DCOMPILE_OPTIMIZATION_LEVEL3, 0, out var code, out var errors);
        // A negative HRESULT or a missing code blob both count as failure.
        if (hr < 0 || code is null)
        {
            // The exception message is the compiler's error text when it produced any, otherwise
            // the HRESULT in hex.
            var detail = errors is null ? $"hr=0x{hr:X8}"
                : Marshal.PtrToStringAnsi(errors.GetBufferPointer(), (int)errors.GetBufferSize());
            throw new InvalidOperationException(detail);
        }
        // Copies the bytecode out of the native blob into a managed array sized from the blob.
        var result = new byte[(int)code.GetBufferSize()];
        Marshal.Copy(code.GetBufferPointer(), result, 0, result.Length);
        return result;
    }

    public static readonly DependencyProperty InputProperty =
        ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(ChromaticEffect), 0);

    public static readonly DependencyProperty AmountProperty =
        DependencyProperty.Register("Amount", typeof(double), typeof(ChromaticEffect),
            new UIPropertyMetadata(0.0, PixelShaderConstantCallback(0)));

    public Brush Input { get => (Brush)GetValue(InputProperty); set => SetValue(InputProperty, value); }
    public double Amount { get => (double)GetValue(AmountProperty); set => SetValue(AmountProperty, value); }

    ChromaticEffect(PixelShader shader)
    {
        PixelShader = shader;
        // Pushes the current values so the registers hold them before any property change.
        UpdateShaderValue(InputProperty);
        UpdateShaderValue(AmountProperty);
        // Widens the area the shader may draw into. The horizontal padding is larger because the
        // vertical offset is a quarter of the horizontal one.
        PaddingLeft = PaddingRight = 12;
        PaddingTop = PaddingBottom = 4;
    }

    public static ChromaticEffect? TryCreate()
    {
        if (!_tried)
        {
            _tried = true;
            try
            {
                // Any failure here, including the DLL or entry point not resolving, is caught and
                // logged, leaving _shader null.
                var code = Compile(Hlsl, "main", "ps_2_0");
                var shader = new PixelShader();
                shader.SetStreamSource(new MemoryStream(code));
                _shader = shader;
            }
            catch (Exception ex) { Services.Log.Write($"chromatic shader: {ex.Message}"); }
        }
        return _shader is null ? null : new ChromaticEffect(_shader);
    }
}
