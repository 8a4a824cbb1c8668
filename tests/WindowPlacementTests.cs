/*
 * Checks that WindowPlacement.SavedBounds yields null for a missing file, truncated JSON, and
 * saved sizes that are too small.
 */
using System.IO;
using Xunit;

namespace NorleTec.Tests;

public class WindowPlacementTests
{
    [Fact]
    public void SavedBoundsAreNullWhenMissingMalformedOrTooSmall()
    {
        // A fresh temporary directory keeps the test away from any real placement file, and the
        // finally block deletes it.
        var dir = Directory.CreateTempSubdirectory().FullName;
        var path = Path.Combine(dir, "WindowPlacement.json");
        try
        {
            // Nothing has been written yet, so this is the missing-file case.
            Assert.Null(WindowPlacement.SavedBounds(path));

            File.WriteAllText(path, "{\"X\":0,");
            Assert.Null(WindowPlacement.SavedBounds(path));

            // Only one dimension is small in each case, 319 wide here and 239 high below, so width
            // and height are checked separately.
            File.WriteAllText(path, "{\"X\":0,\"Y\":0,\"Width\":319,\"Height\":600,\"Maximized\":false}");
            Assert.Null(WindowPlacement.SavedBounds(path));
            File.WriteAllText(path, "{\"X\":0,\"Y\":0,\"Width\":800,\"Height\":239,\"Maximized\":false}");
            Assert.Null(WindowPlacement.SavedBounds(path));
        }
        finally { Directory.Delete(dir, true); }
    }
}
