// Stand-in for the animation base of the CommunityToolkit.Maui package, written from the app's
// FadeToAnimation: a bindable object with a length and an easing that animates a view.
namespace CommunityToolkit.Maui.Animations;

public abstract class BaseAnimation(uint length) : BindableObject
{
    /// <summary>Milliseconds the animation runs.</summary>
    public uint Length { get; set; } = length;

    public Easing Easing { get; set; } = Easing.Linear;

    public abstract Task Animate(VisualElement view, CancellationToken token = default);
}
