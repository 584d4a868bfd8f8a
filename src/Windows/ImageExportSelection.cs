/*
 * Pairs an image export's output path with the recipe to apply.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed record ImageExportSelection(string OutputPath, ExportRecipe Recipe);
