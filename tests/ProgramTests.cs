/*
 * Checks that Program.Parse turns each argument form into a lowercase mode letter and a handle.
 */
using DinoSaver;
using Xunit;

public class ProgramTests
{
    /// <summary>
    /// Letters may be uppercase, and a number either follows a colon or comes as the next argument.
    /// </summary>
    [Theory]
    [InlineData(new string[0], 'c', 0)]
    [InlineData(new[] { "/c" }, 'c', 0)]
    [InlineData(new[] { "/C:4242" }, 'c', 4242)]
    [InlineData(new[] { "/S" }, 's', 0)]
    [InlineData(new[] { "/p", "1234" }, 'p', 1234)]
    [InlineData(new[] { "/P:5678" }, 'p', 5678)]
    public void ParsesTheArgumentForms(string[] args, char mode, long hwnd)
    {
        Assert.Equal(mode, Program.Parse(args, out nint h));
        Assert.Equal(hwnd, (long)h);
    }
}
