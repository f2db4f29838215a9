namespace Norlelio.Core;

// <summary>Источник лога на странице расшифровки — по одному на модуль.</summary>
public sealed record LogSource(string Title, string Path);
