using System;
using System.Collections.Generic;
using System.IO;
using torraVik.Core.Maintenance;
using torraVik.Core.Models;
using torraVik.Core.Storage;
using torraVik.WinApp.Services;

namespace torraVik.WinApp.Logic
{
    /// <summary>
    /// The user-data locations protection decides on, built from the resolved paths — the paths a
    /// page already holds, never a fresh resolution.
    /// </summary>
    public static class UserDataLocations
    {
        /// <summary>
        /// Reason for a location that only exists because an environment variable moved it there.
        /// </summary>
        public const string EnvironmentReason = "environment";

        /// <summary>
        /// Reason for a location inside a repository but outside its temp/ tree.
        /// </summary>
        public const string OutsideProductReason = "outsideProduct";

        /// <summary>
        /// The store, models and App_Data locations; the App_Data location always counts as a default.
        /// </summary>
        public static IReadOnlyList<UserDataLocation> For(AppPaths paths)
        {
            ArgumentNullException.ThrowIfNull(paths);
            return
            [
                Location(paths, UserDataKind.Store, paths.StoreRoot.Path, paths.StoreRoot.Source == StoreRootSource.Default),
                Location(paths, UserDataKind.Models, paths.ModelsRoot.Path, paths.ModelsRoot.Source == ModelsRootSource.Default),
                Location(paths, UserDataKind.AppData, paths.AppDataDirectory, byDefault: true)
            ];
        }

        /// <summary>
        /// One rule for all three locations: with a repository, a location is product-owned only inside
        /// the repository's temp/ tree; without one, only a default location is.
        /// </summary>
        private static UserDataLocation Location(AppPaths paths, UserDataKind kind, string path, bool byDefault)
        {
            var repository = paths.RepositoryRoot;
            if (repository is not null)
            {
                return IsInsideTemp(repository, path)
                    ? new UserDataLocation(kind, path, isProductOwned: true)
                    : new UserDataLocation(kind, path, isProductOwned: false, OutsideProductReason);
            }
            return byDefault
                ? new UserDataLocation(kind, path, isProductOwned: true)
                : new UserDataLocation(kind, path, isProductOwned: false, EnvironmentReason);
        }

        /// <summary>
        /// Probes inside the repository's own temp/ tree, case-insensitively — prefix plus separator.
        /// </summary>
        private static bool IsInsideTemp(string repository, string path)
        {
            var tempRoot = Path.GetFullPath(Path.Combine(repository, "temp"))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var full = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full.StartsWith(tempRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }
    }
}
