/*
 * Runs a real FolderMonitor on a temporary folder and records its events as text. The tests check
 * that each kind of change to a watched extension arrives once after the 250 ms debounce, and that
 * other extensions are ignored. They also check that a rename to an unwatched extension is still
 * reported and that a missing folder is refused.
 */
using System.Collections.Concurrent;
using MagicView.Services;

namespace MagicView.Tests;

public class FolderMonitorTests
{
    private sealed class Recorder : IDisposable
    {
        public readonly ConcurrentQueue<string> Events = new();
        public readonly FolderMonitor Monitor;

        public Recorder(string folder)
        {
            // The extensions are given without dots, with a space and in mixed case, and a.jpg and
            // b.png are still reported, so the monitor accepts them in that form.
            Monitor = new FolderMonitor(folder, [" JPG", "png"], debounceMs: 250);
            Monitor.Created += p => Events.Enqueue("created " + Path.GetFileName(p));
            Monitor.Changed += p => Events.Enqueue("changed " + Path.GetFileName(p));
            Monitor.Deleted += p => Events.Enqueue("deleted " + Path.GetFileName(p));
            Monitor.Renamed += (o, n) => Events.Enqueue($"renamed {Path.GetFileName(o)} {Path.GetFileName(n)}");
            Monitor.Start();
        }

        /// <summary>Waits for the first event, then for the quiet time after a burst; returns what came.</summary>
        public string[] Take(Action act)
        {
            Events.Clear();
            act();
            // Polls for the first event for up to 50 × 100 ms = 5 s; the next 750 ms, three times
            // the 250 ms debounce, lets a burst settle before the queue is read.
            for (int i = 0; i < 50 && Events.IsEmpty; i++) Thread.Sleep(100);
            Thread.Sleep(750);
            // The events are sorted so that the assertions do not depend on the order in which
            // they arrive.
            return [.. Events.Order()];
        }

        public void Dispose() => Monitor.Dispose();
    }

    [Fact]
    public void ReportsEachKindOnceForWatchedExtensions()
    {
        using var dir = new TempFolder();
        using var rec = new Recorder(dir.Path);
        var a = dir.File("a.jpg");

        // CreateNew only creates; File.Create also truncates, which is reported as a change.
        Assert.Equal(["created a.jpg"], rec.Take(() =>
        {
            new FileStream(a, FileMode.CreateNew).Dispose();
            // a.txt is written in the same burst to show that an unwatched extension adds nothing.
            File.WriteAllText(dir.File("a.txt"), "x");
        }));
        Assert.Equal(["changed a.jpg"], rec.Take(() =>
        {
            // Five appends within the quiet time collapse into a single change event.
            for (int i = 0; i < 5; i++) File.AppendAllText(a, "burst");
            File.AppendAllText(dir.File("a.txt"), "y");
        }));
        Assert.Equal(["renamed a.jpg b.png"], rec.Take(() => File.Move(a, dir.File("b.png"))));
        Assert.Equal(["deleted b.png"], rec.Take(() => File.Delete(dir.File("b.png"))));
    }

    [Fact]
    public void ReportsALaterKindOfEventOnTheSamePathWithinTheQuietTime()
    {
        using var dir = new TempFolder();
        using var rec = new Recorder(dir.Path);
        var a = dir.File("a.jpg");

        // A different kind of event on the same path is not merged away: a create followed by a
        // delete within the debounce gives both.
        Assert.Equal(["created a.jpg", "deleted a.jpg"], rec.Take(() =>
        {
            new FileStream(a, FileMode.CreateNew).Dispose();
            File.Delete(a);
        }));
    }

    [Fact]
    public void ReportsRenamesToAnUnwatchedExtension()
    {
        using var dir = new TempFolder();
        File.WriteAllText(dir.File("a.jpg"), "x");
        using var rec = new Recorder(dir.Path);

        // The rename is reported even though the new name has an extension the monitor does not
        // watch.
        Assert.Equal(["renamed a.jpg a.txt"], rec.Take(() => File.Move(dir.File("a.jpg"), dir.File("a.txt"))));
    }

    [Fact]
    public void RejectsAMissingFolder()
    {
        using var dir = new TempFolder();
        Assert.Throws<DirectoryNotFoundException>(() => new FolderMonitor(dir.File("missing")));
    }
}
