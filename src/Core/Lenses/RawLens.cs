/*
 * Decodes nothing: every frame is Ok with no fields and is summarised by its byte count, such as
 * "5 bytes".
 */
using System;

namespace Fieldbench.Core.Lenses;

/// <summary>No protocol: the frame stays bytes.</summary>
public sealed class RawLens : IFrameLens
{
    public string Name => "Raw";

    public Decoded Decode(byte[] bytes, FrameDirection direction, SessionRole role) =>
        new(null, null, bytes.Length + " bytes", null, FrameStatus.Ok, Array.Empty<FrameField>());
}
