/*
 * Declares a platform operation that takes a file path and reports success as a bool.
 */
namespace MelbeFen.Platform;

public interface IFileRevealService
{
    bool Reveal(string path);
}
