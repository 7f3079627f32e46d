/*
 * Fades a view's opacity from one value to another after an optional pause, as a toolkit animation
 * whose start opacity, end opacity and delay are bindable properties. Animate sets the start
 * value, waits, then runs the fade for the base Length.
 */
using CommunityToolkit.Maui.Animations;
using Microsoft.Maui.Controls;
using System;
using System.Threading.Tasks;
using System.Threading;

namespace RC600_Editor.Classes;

public class FadeToAnimation : BaseAnimation
{
	/// <summary>
	/// Defaults to 250 ms of waiting before the fade begins.
	/// </summary>
	public static readonly BindableProperty DelayLengthProperty =
		BindableProperty.Create(
			nameof(DelayLength),
			typeof(uint),
			typeof(FadeToAnimation),
			default(uint) + 250,
			BindingMode.TwoWay);

	/// <summary>
	/// Defaults to 1, so the view starts fully opaque.
	/// </summary>
	public static readonly BindableProperty FadeFromOpacityProperty =
		BindableProperty.Create(
			nameof(FadeFromOpacity),
			typeof(double),
			typeof(FadeToAnimation),
			default(double) + 1,
			BindingMode.TwoWay);

	public static readonly BindableProperty FadeToOpacityProperty =
		BindableProperty.Create(
			nameof(FadeToOpacity),
			typeof(double),
			typeof(FadeToAnimation),
			0.0,
			BindingMode.TwoWay);

	/// <summary>
	/// The 300 passed here comes back as base.Length, the fade's duration in Animate.
	/// </summary>
	public FadeToAnimation() : base(300)
	{
	}

	public uint DelayLength
	{
		get => (uint)GetValue(DelayLengthProperty);
		set => SetValue(DelayLengthProperty, value);
	}

	public double FadeFromOpacity
	{
		get => (double)GetValue(FadeFromOpacityProperty);
		set => SetValue(FadeFromOpacityProperty, value);
	}

	public double FadeToOpacity
	{
		get => (double)GetValue(FadeToOpacityProperty);
		set => SetValue(FadeToOpacityProperty, value);
	}

	public override async Task Animate(VisualElement view, CancellationToken token = default)
	{
		ArgumentNullException.ThrowIfNull(view);

		// Set before the delay so the view shows the start opacity during the wait.
		view.Opacity = FadeFromOpacity;

		if (DelayLength is not 0)
		{
			// Cancelling the token here ends Animate with an exception before any fading.
			await Task.Delay((int)DelayLength, token);
		}

		await view.FadeToAsync(
				this.FadeToOpacity,
				base.Length,
				base.Easing)
				.WaitAsync(token);
	}
}
