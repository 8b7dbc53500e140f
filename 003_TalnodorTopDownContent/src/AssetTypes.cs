/*
 * Small value types for pixel sizes, float points and integer rectangular regions.
 */
namespace Talnodor.TopDown.Content;
public readonly record struct AssetSize(int Width,int Height);
public readonly record struct AssetPoint(float X,float Y);
public readonly record struct AssetRegion(int X,int Y,int Width,int Height);
