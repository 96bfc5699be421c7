using System;

namespace JournalWork.Services
{
    /// <summary>
    /// Сравнение версии обновления с сервера и локальной установки.
    /// Если VersionName разбирается как версия — сравниваются версии,
    /// иначе (или без локальной версии) сравниваются даты обновления.
    /// </summary>
    public static class UpdateVersion
    {
        /// <summary>true — serverVersionName новее local (или дата новее, если версию сравнить нельзя).</summary>
        public static bool IsNewer(string serverVersionName, string serverDate, Version local, string localDate)
        {
            // Version comparison is used only when a local version exists and the server name
            // parses as a version. Otherwise the two dates decide.
            if (local != null && Version.TryParse(serverVersionName ?? "", out var server))
                return Normalize(server) > Normalize(local);
            return TConvert.ToDateTime(serverDate) > TConvert.ToDateTime(localDate);
        }

        /// <summary>
        /// An unset Build or Revision is -1, so "1.6" would count as older than "1.6.0". Turning -1
        /// into 0 makes them equal.
        /// </summary>
        private static Version Normalize(Version v) =>
            new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
    }
}
