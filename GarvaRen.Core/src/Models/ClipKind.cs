/*
 * The explicit numbers keep each kind's stored integer fixed, even if members are reordered.
 */
namespace GarvaRen.Core.Models;

public enum ClipKind
{
    Text = 0,
    Link = 1,
    Code = 2,
    Image = 3,
    Files = 4,
    Html = 5,
    Video = 6
}
