/*
 * Client window settings: width, height and fullscreen, which default to zero and false.
 */
namespace Galtarex.Contracts;

public sealed record GaltarexClientConfig
{
    public int WindowWidth { get; init; }
    public int WindowHeight { get; init; }
    public bool Fullscreen { get; init; }
}
