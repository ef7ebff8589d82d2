/*
 * Importer contract: claimed extensions, a description, and Import taking a path, sink and
 * options.
 */
using System.Collections.Generic;

namespace ViewIt3D.Core.Import;

public interface IImporter
{
    IReadOnlyList<string> Extensions { get; }

    string Description { get; }

    ImportInfo Import(string path, IImportSink sink, ImportOptions options);
}
