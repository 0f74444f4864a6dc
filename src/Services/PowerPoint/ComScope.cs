/*
 * Remembers the COM objects a PowerPoint call obtains and releases them all, newest first, when
 * the scope is disposed, so one using statement cleans up after a whole walk through the object
 * model. Null and non-COM values pass through untouched.
 */
using System.Runtime.InteropServices;

namespace Timerinator.Services.PowerPoint;

internal sealed class ComScope : IDisposable
{
    private readonly List<object> _objects = new();

    public dynamic? Track(object? comObject)
    {
        if (comObject != null)
        {
            _objects.Add(comObject);
        }

        return comObject;
    }

    /// <summary>
    /// Takes every item at once, so items a loop never reaches are released too.
    /// </summary>
    public IEnumerable<object> TrackAll(IEnumerable<object> items)
    {
        var tracked = items.Where(item => item != null).ToList();
        _objects.AddRange(tracked);
        return tracked;
    }

    public void Dispose()
    {
        for (int i = _objects.Count - 1; i >= 0; i--)
        {
            try
            {
                if (OperatingSystem.IsWindows() && Marshal.IsComObject(_objects[i]))
                {
                    Marshal.ReleaseComObject(_objects[i]);
                }
            }
            catch
            {
            }
        }

        _objects.Clear();
    }
}
