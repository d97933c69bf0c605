/*
 * Pixel shader effect loaded from a compiled shader resource in this assembly. Its sampler input
 * is bound to sampler register 0. NoiseDensity (default 25) feeds shader constant register 0, and
 * MixAmount (default 0.5) feeds register 1.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Fennedor.Reactiv.Controls.Effects
{
    public class NoiseEffect : ShaderEffect
    {
        public NoiseEffect()
        {
            PixelShader pixelShader = new PixelShader();
            pixelShader.UriSource = new Uri("/Fennedor.Reactiv.Controls;component/Effects/NoiseEffect.psf", UriKind.Relative);
            PixelShader = pixelShader;

            // Property-changed callbacks run only when a value changes. These calls push the
            // current values, which are the defaults at this point, into the shader registers once
            // at construction.
            this.UpdateShaderValue(InputProperty);
            this.UpdateShaderValue(NoiseDensityProperty);
            this.UpdateShaderValue(MixAmountProperty);
        }

        public Brush Input
        {
            get { return (Brush)GetValue(InputProperty); }
            set { SetValue(InputProperty, value); }
        }
        public double NoiseDensity
        {
            get { return (double)GetValue(NoiseDensityProperty); }
            set { SetValue(NoiseDensityProperty, value); }
        }
        public double MixAmount
        {
            get { return (double)GetValue(MixAmountProperty); }
            set { SetValue(MixAmountProperty, value); }
        }

        public static readonly DependencyProperty InputProperty =
                    ShaderEffect.RegisterPixelShaderSamplerProperty("Input", typeof(NoiseEffect), 0);
        public static readonly DependencyProperty NoiseDensityProperty
            = DependencyProperty.Register("NoiseDensity", typeof(double), typeof(NoiseEffect),
                    new UIPropertyMetadata(25.0, PixelShaderConstantCallback(0)));
        public static readonly DependencyProperty MixAmountProperty
            = DependencyProperty.Register("MixAmount", typeof(double), typeof(NoiseEffect),
                    new UIPropertyMetadata(0.5, PixelShaderConstantCallback(1)));
    }
}
