/*
 * Eight named values with All listed first, so default(ShelfChip) is All.
 */
namespace GarvaRen.Core.Services;

public enum ShelfChip
{
    All,
    Commands,
    Config,
    Images,
    Links,
    Secrets,
    Files,
    Video
}
