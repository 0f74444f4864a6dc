/*
 * What a scan of a deck's speaker notes yields, keyed by the 1-based position of a slide among the
 * visible slides (hidden slides are not counted): the speaker taking over on that slide, its
 * callout, its time limit and its click count. The limits are also keyed by slide id, which
 * survives slides being moved. An empty instance stands for "nothing found".
 */
namespace Timerinator.Services.PowerPoint;

public sealed class PptNotesData
{
    public IReadOnlyDictionary<int, string> SpeakerMap { get; init; } = new Dictionary<int, string>();
    public IReadOnlyDictionary<int, string> CalloutMap { get; init; } = new Dictionary<int, string>();
    public IReadOnlyDictionary<int, double> SlideMaximumSecondsMap { get; init; } = new Dictionary<int, double>();
    public IReadOnlyDictionary<int, int> SlideAnimationStepCountsMap { get; init; } = new Dictionary<int, int>();
    public IReadOnlyDictionary<int, double> SlideMaximumSecondsBySlideId { get; init; } = new Dictionary<int, double>();
}
