/*
 * Holds one named file's bytes and content type; Size reads the byte count.
 */
namespace Norlelio.Core;

public sealed record SupportAttachment
{
    public required string Name { get; init; }
    public required string ContentType { get; init; }
    public required byte[] Data { get; init; }
    public int Size => Data.Length;
}
