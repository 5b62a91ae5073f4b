/*
 * Immutable record pairing a space's identifier with its slug and name.
 */
using System;

namespace Core.Desktop.Models;

public sealed record ShareCoreSpace(Guid Id, string Slug, string Name);
