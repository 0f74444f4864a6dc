/*
 * Steps a running slide show one click forward or back and logs each request, action and failure.
 * It finds the show window, reads the view's click index, click count and slide position, then
 * branches on the sign of the direction. Every COM object it obtains is passed to the disposable
 * scope, which lasts until the method exits.
 */
using System.Runtime.Versioning;

namespace Timerinator.Services.PowerPoint;

public sealed partial class PowerPointService : IDisposable
{
    [SupportedOSPlatform("windows")]
    public void TryNavigateSlideShowClick(int direction, string? presentationPath = null)
    {
        // Only the sign of direction matters, so 5 and 1 both step once, and zero does nothing.
        if (direction == 0) return;

        using var scope = new ComScope();
        try
        {
            dynamic? slideShow = scope.Track(TryFindSlideShowWindow(presentationPath, false));
            if (slideShow == null) return;

            dynamic? view = scope.Track(slideShow.View);
            // Negative reads are clamped to 0, and 0 sends a backward request to Previous.
            int clickIndex = Math.Max(0, TryGetAnimationStep(view));
            int clickCount = Math.Max(0, TryGetAnimationStepCount(view));
            int rawSlide = TryGetCurrentShowPosition(view);
            dynamic? presentation = scope.Track(slideShow.Presentation);
            int slideId = TryGetSlideId(presentation, rawSlide);
            Timerinator.Services.Sync.ShareDiagnostics.Write(
                $"PPT navigate request. Direction={direction}; RawSlide={rawSlide}; SlideId={slideId}; ClickIndex={clickIndex}; ClickCount={clickCount}; Path={presentationPath ?? "(active)"}");

            if (direction > 0)
            {
                // The window is activated before Next is called.
                TryActivateSlideShowWindow(slideShow);
                Timerinator.Services.Sync.ShareDiagnostics.Write(
                    $"PPT navigate action. Action=ActivateNext; RawSlide={rawSlide}; SlideId={slideId}");

                // These values are read without clamping, so the before and after comparison uses
                // what the view reports.
                int beforeSlideIndex = TryGetViewSlideIndex(view);
                int beforeClickIndex = TryGetAnimationStep(view);
                view.Next();
                int afterSlideIndex = TryGetViewSlideIndex(view);
                int afterClickIndex = TryGetAnimationStep(view);
                bool slideChanged = beforeSlideIndex != afterSlideIndex;
                // This counts as an animation step only when the slide stayed the same, because
                // moving to a new slide also resets the click index.
                bool animationAdvanced = !slideChanged && afterClickIndex != beforeClickIndex;
                Timerinator.Services.Sync.ShareDiagnostics.Write(
                    $"PPT navigate result. Action=ActivateNext; BeforeSlideIndex={beforeSlideIndex}; BeforeClickIndex={beforeClickIndex}; AfterSlideIndex={afterSlideIndex}; AfterClickIndex={afterClickIndex}; SlideChanged={slideChanged}; AnimationAdvanced={animationAdvanced}");
            }
            else if (clickIndex > 1)
            {
                Timerinator.Services.Sync.ShareDiagnostics.Write(
                    $"PPT navigate action. Action=GotoClick; TargetClick={clickIndex - 1}; RawSlide={rawSlide}; SlideId={slideId}");
                // For example, click 3 goes to click 2.
                view.GotoClick(clickIndex - 1);
            }
            else if (clickIndex == 1 && rawSlide > 0)
            {
                Timerinator.Services.Sync.ShareDiagnostics.Write(
                    $"PPT navigate action. Action=GotoSlide; TargetRawSlide={rawSlide}; SlideId={slideId}");
                // At click 1, going to the current slide returns it to its start instead of
                // leaving it.
                view.GotoSlide(rawSlide);
            }
            else
            {
                Timerinator.Services.Sync.ShareDiagnostics.Write(
                    $"PPT navigate action. Action=Previous; RawSlide={rawSlide}; SlideId={slideId}");
                view.Previous();
            }
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed, so the caller gets no error.
            Timerinator.Services.Sync.ShareDiagnostics.WriteException("PPT navigate failed", ex);
            return;
        }
    }
}
