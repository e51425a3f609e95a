/*
 * Supplies the program's interface and log texts, each as a static read-only property that passes
 * a Hungarian and an English literal to Translate. Translate returns one of the two according to a
 * language code that lives in one shared static field and is changed by SetLanguage. The field
 * starts as "hu". "en" and any other value give English. Nothing is cached: every property read
 * runs Translate again, so a language change affects later reads but not strings a caller already
 * holds. Many texts carry numbered composite-format slots that callers fill. Both variants of such
 * a text must accept the same arguments, even where the two languages put them in a different
 * order.
 */
#nullable disable
using System;

namespace Gardatra.Updater.Common
{
    /// <summary>
    /// Static and without instances, so the class holds exactly one language setting. That setting
    /// is seen by all code that reads these properties, on any thread. Two languages cannot be
    /// served at the same time. Adding a text means adding one more property of the same shape.
    /// Adding a language would mean a new parameter or case in Translate and a matching literal in
    /// every property.
    /// </summary>
    public static class LocalText
    {
        /// <summary>
        /// Stores the code exactly as given, with no trimming, case folding or validation.
        /// Translate later compares it by exact string equality, so "hu" selects Hungarian, while
        /// "HU", "hu-HU", " hu" or null all end up in the English branch. The method may be called
        /// any number of times, and the last call wins.
        /// </summary>
        public static void SetLanguage(string language)
        {
            // There is no lock or volatile access here. A reference assignment is atomic, so a
            // concurrent reader of a property gets either the old code or the new one, never a
            // mixture.
            mLanguage = language;
        }

        /// <summary>
        /// Every property follows this pattern: an expression-bodied getter that calls Translate on
        /// each read, with the Hungarian literal first and the English one second. Translate tells
        /// the variants apart only by position. If a new property swaps the two arguments,
        /// Hungarian users see English and English users see Hungarian.
        /// </summary>
        public static string CaptionStartup => Translate("Indítás", "Startup");

        public static string CaptionShutdown => Translate("Leállítás", "Shutdown");

        public static string CaptionSettings => Translate("Beállítások", "Settings");

        /// <summary>
        /// The caption texts have no braces and no slots. Callers can print them directly, and
        /// passing them through string.Format leaves them unchanged.
        /// </summary>
        public static string CaptionSelfUpdate => Translate("Updater frissítés", "Self-update");

        public static string Cleanup => Translate("Takarítás", "Cleanup");

        public static string Download => Translate("Letöltés", "Download");

        /// <summary>
        /// A plain status line with no argument. The Hungarian wording says "restarting with the
        /// new version", the same meaning as the English.
        /// </summary>
        public static string SelfUpdateRestart => Translate("Újraindítás az új verzióval", "Restarting with the new version");

        /// <summary>
        /// Completed, NothingDone, CompletedWithWarnings, Failed and Interrupted are short outcome
        /// texts with no slots. The Update* texts further down are separate properties, some with a
        /// formatted time slot, so changing one group leaves the other untouched.
        /// </summary>
        public static string Completed => Translate("Frissítés sikeres!", "Update completed!");

        public static string NothingDone => Translate("Frissítés nem volt szükséges!", "Nothing to update!");

        public static string CompletedWithWarnings => Translate("Frissítés figyelmeztetésekkel befejeződött!", "Update completed with warnings!");

        public static string Failed => Translate("Frissítés sikertelen!", "Update failed!");

        public static string Interrupted => Translate("Frissítés megszakítva.", "Update interrupted.");

        /// <summary>
        /// Ends with three literal dots rather than the single ellipsis character used by a few
        /// texts further down. The two forms differ in length when shown in a fixed-width console.
        /// </summary>
        public static string Update => Translate("Frissítés folyamatban...", "Update in progress...");

        public static string SelfUpdateNotNeeded => Translate("Az updater önfrissítése nem volt szükséges.", "The updater self-update was not necessary.");

        public static string SelfUpdateCheckFailed => Translate("Az updater önfrissítése nem sikerült.", "The updater self-update failed.");

        /// <summary>
        /// {0:0.00} applies the custom numeric format 0.00, which rounds to two decimals and always
        /// prints both. 3.14159 becomes 3.14 and 7 becomes 7.00. The decimal separator comes from
        /// the culture used in formatting, so a comma culture prints 3,14. The pattern works only
        /// on a numeric argument; a string argument does not implement IFormattable and is printed
        /// as is.
        /// </summary>
        public static string UpdateCompleted => Translate("A frissítés sikeresen befejeződött {0:0.00} másodperc alatt", "Update completed successfully under {0:0.00} seconds");

        /// <summary>
        /// Takes the same single numeric argument with the same 0.00 pattern as UpdateCompleted. A
        /// caller can therefore pass one elapsed value to whichever of the two texts fits the
        /// outcome.
        /// </summary>
        public static string UpdateCompletedWithWarnings => Translate("A frissítés befejeződött {0:0.00} másodperc alatt figyelmeztetésekkel", "Update completed under {0:0.00} seconds with warnings");

        public static string UpdateFailed => Translate("A frissítés közben hiba lépett fel", "Update failed");

        public static string UpdateInterrupted => Translate("A frissítés meg lett szakítva", "Update interrupted");

        public static string UpdateSearching => Translate("Frissítések keresése", "Search for updates");

        /// <summary>
        /// Two slots with fixed roles in both languages: {0} is the version, which appears quoted,
        /// and {1} is the package list. The list arrives as one string, so the caller decides how
        /// several identifiers are joined. Supplying only one argument makes string.Format throw a
        /// FormatException, because {1} would have no value.
        /// </summary>
        public static string UpdatePackagesNotFoundInVersion => Translate("Hiba! A(z) '{0}' verzió nem tartalmazza a következő csomagokat: {1}", "Error! Version '{0}' does not publish the following packages: {1}");

        /// <summary>
        /// Same shape as the version variant just above, with {0} holding the channel instead of
        /// the version. Keeping both texts two-slot lets one call site format either of them with
        /// the same arguments.
        /// </summary>
        public static string UpdatePackagesNotFoundInChannel => Translate("Hiba! A(z) '{0}' csatorna nem tartalmazza a következő csomagokat: {1}", "Error! Channel '{0}' does not publish the following packages: {1}");

        public static string FileDownload => Translate("Fájl letöltése", "Download file");

        /// <summary>
        /// The percent sign follows the slot directly, so the argument should be the bare number:
        /// 42 gives "Download file 42%". An argument that already contains a percent sign would
        /// print it twice, and a fraction such as 0.42 would print "0.42%".
        /// </summary>
        public static string FileDownloadProgress => Translate("Fájl letöltése {0}%", "Download file {0}%");

        public static string FileExtract => Translate("Fájl kicsomagolása", "Extract file");

        /// <summary>
        /// The File* status texts have no slot. The name of the file they describe is not part of
        /// the text and has to be shown beside it.
        /// </summary>
        public static string FileUpdated => Translate("Fájl frissítve", "File updated");

        public static string FileInstalled => Translate("Fájl telepítve", "File installed");

        public static string FileDeleted => Translate("Fájl törölve", "File deleted");

        public static string FileSkippedNoUpdate => Translate("Fájl kihagyva, mert nincs frissítés", "File skipped, because there is no update");

        public static string FileSkippedExists => Translate("Fájl kihagyva, mert létezik", "File skipped, because exists");

        /// <summary>
        /// {0} receives the path that was removed. The English text puts it after a colon, as the
        /// Hungarian does, so the same argument fits both.
        /// </summary>
        public static string UnlistedFileRemoved => Translate("A csomagokból kikerült fájl törölve: {0}", "Removed, as no package lists it any more: {0}");

        /// <summary>
        /// The \r\n written into both literals puts {1} on a line of its own under the path {0}.
        /// The break is a fixed carriage return and line feed, independent of Environment.NewLine.
        /// </summary>
        public static string UnlistedFileRemoveError => Translate("A csomagokból kikerült fájl nem törölhető: {0}\r\n{1}", "The file no package lists any more could not be removed: {0}\r\n{1}");

        /// <summary>
        /// {0} is a count. The English text avoids plural agreement with "file(s)". The Hungarian
        /// needs no agreement, because a noun after a numeral stays singular, so 3 reads correctly
        /// in both.
        /// </summary>
        public static string UnlistedFilesFound => Translate("{0} fájl kikerült a csomagokból, a frissítés törli őket.", "{0} file(s) are no longer in the packages; the update removes them.");

        /// <summary>
        /// The dry-run texts come in pairs. {0} of DryRunFileToUpdate and of DryRunFileToRemove
        /// takes one file each, while DryRunNoFileChange has no slot and stands alone.
        /// </summary>
        public static string DryRunFileToUpdate => Translate("Frissülne: {0}", "Would update: {0}");

        public static string DryRunFileToRemove => Translate("Törlődne: {0}", "Would remove: {0}");

        public static string DryRunNoFileChange => Translate("A programfájlok nem változnának.", "No program file would change.");

        public static string FileDeleteIfExists => Translate("Fájl törlésre kijelölve", "File marked for deletion");

        public static string FileSkippedNotExists => Translate("Fájl kihagyva, mert nem létezik", "File skipped, because not exists");

        public static string FileUpdateForced => Translate("Fájl frissítésre jelölve (kényszerítve)", "File marked for update (forced)");

        public static string FileUpdateNotExists => Translate("Fájl frissítésre jelölve, mert nem létezik", "File marked for update, because it does not exists");

        /// <summary>
        /// The English wording contains a spelling slip in "beacause". It is left as is, since only
        /// display wording is affected and any change alters the visible text.
        /// </summary>
        public static string FileUpdateNewer => Translate("Fájl frissítésre jelölve, mert újabb a fájl dátuma", "File marked for update, beacause newer file date");

        public static string FileUpdateSizeMismatch => Translate("Fájl frissítésre jelölve, mert eltér a fájlméret", "File marked for update, because file size mismatch");

        public static string ServerConnect => Translate("Csatlakozás a frissítési kiszolgálóhoz", "Connect to update server");

        /// <summary>
        /// Both languages fill {0} and then {1}, but only English joins them with "on". Arguments
        /// ("x", "y") give "...update database x on y" in English and "...adatbázishoz x y" in
        /// Hungarian. Both arguments are required by both variants.
        /// </summary>
        public static string ServerError => Translate("Hiba! Nem lehet csatlakozni a frissítési adatbázishoz {0} {1}", "Error! Unable to connect to update database {0} on {1}");

        /// <summary>
        /// Here the languages use the slots in opposite order. Hungarian labels {0} as the server
        /// and {1} as the database. English prints {1} first. Arguments ("srv", "db") give
        /// "Kiszolgáló: srv adatbázis: db" and "Connect to database db on srv". The caller passes
        /// server then database, whatever the language.
        /// </summary>
        public static string DatabaseConnect => Translate("Kiszolgáló: {0} adatbázis: {1}", "Connect to database {1} on {0}");

        /// <summary>
        /// {0} receives the error detail. The English and Hungarian wordings differ in meaning, but
        /// both use the one slot, so the call is the same for either.
        /// </summary>
        public static string DatabaseError => Translate("Hiba történt az adatbázis kommunikáció során: {0}", "Error occured while download update data: {0}");

        public static string DatabaseUpdate => Translate("Adatbázis frissítése", "Update database");

        public static string DatabaseCleanup => Translate("Adatbázis takarítása", "Cleanup database");

        /// <summary>
        /// A plain step label with no slot, shown while the channel file is fetched.
        /// </summary>
        public static string DownloadChannelTxt => Translate("Frissítési csatorna fájl letöltés", "Download update channel file");

        public static string CaptionCheckUpdate => Translate("Verzióellenőrzés", "Version check");

        /// <summary>
        /// {0} is the channel and {1} the version, in the same order in both languages and in
        /// CheckUpdateAvailable below. One argument pair can therefore serve either outcome.
        /// </summary>
        public static string CheckUpdateUpToDate => Translate("Nincs újabb verzió. Csatorna: {0}. Verzió: {1}", "No new version is available. Channel: {0}. Version: {1}");

        public static string CheckUpdateAvailable => Translate("Újabb verzió érhető el. Csatorna: {0}. Verzió: {1}", "A new version is available. Channel: {0}. Version: {1}");

        /// <summary>
        /// The command word 'check-update' is kept untranslated inside the Hungarian text, because
        /// it is the literal word typed on the command line. The same applies to 'install-package'
        /// further down.
        /// </summary>
        public static string CheckUpdateMissingVersion => Translate("Hiba! A 'check-update' parancshoz meg kell adni az összehasonlítandó verziót.", "Error! The 'check-update' command requires the version to compare against.");

        /// <summary>
        /// RepoConnectionString stays untranslated in the Hungarian text because it names the
        /// configuration key. The same holds for the other key names in parentheses throughout the
        /// class, such as Packages, Channel, Version, RepoUrl and SelfUpdateRepoUrl.
        /// </summary>
        public static string CheckUpdateSqlNotSupported => Translate("Hiba! A verzióellenőrzés csak HTTP(S)-alapú tárolóhoz érhető el; SQL-alapú tárolónál (RepoConnectionString) nem támogatott.", "Error! Version checking is only available for HTTP(S)-based repositories; it is not supported with an SQL-based repository (RepoConnectionString).");

        public static string CheckUpdateNoChannel => Translate("Nincs frissítési csatorna beállítva (rögzített verzió), tehát nincs újabb verzió.", "No update channel is configured (the version is pinned), so no new version is available.");

        public static string CaptionInstallPackage => Translate("Csomag telepítése", "Install package");

        public static string InstallPackageMissingPackage => Translate("Hiba! Az 'install-package' parancshoz meg kell adni a csomag azonosítóját.", "Error! The 'install-package' command requires the package identifier.");

        /// <summary>
        /// InstallPackageInvalidPackage and InstallPackageInvalidVersion quote their single slot.
        /// An empty argument prints as two adjacent quotes, which still shows that a value was
        /// given and rejected.
        /// </summary>
        public static string InstallPackageInvalidPackage => Translate("Hiba! Érvénytelen csomagazonosító: '{0}'.", "Error! Invalid package identifier: '{0}'.");

        public static string InstallPackageInvalidVersion => Translate("Hiba! Érvénytelen verzió: '{0}'.", "Error! Invalid version: '{0}'.");

        public static string InstallPackageSqlNotSupported => Translate("Hiba! A csomagtelepítés csak HTTP(S)-alapú tárolóhoz érhető el; SQL-alapú tárolónál (RepoConnectionString) nem támogatott.", "Error! Installing a package is only available for HTTP(S)-based repositories; it is not supported with an SQL-based repository (RepoConnectionString).");

        /// <summary>
        /// {0} is the package and {1} the version. Compare UpdatePackagesNotFoundInVersion, where
        /// {0} is the version, so arguments for one text cannot be reused for the other unchanged.
        /// </summary>
        public static string InstallPackageNotFoundInVersion => Translate("Hiba! A '{0}' csomag nem található a(z) '{1}' verzióban.", "Error! Package '{0}' is not published in version '{1}'.");

        /// <summary>
        /// Three slots: {0} the package, {1} its .NET version, {2} the .NET version of the packages
        /// already configured for the target directory. Arguments ("P", "X", "Y") give "Error!
        /// Package 'P' runs on .NET X, the configured packages of the target directory on .NET Y,
        /// ...".
        /// </summary>
        public static string InstallPackageDotNetVersionMismatch => Translate("Hiba! A(z) '{0}' csomag .NET {1} verziójú, a célmappa beállított csomagjai .NET {2} verziójúak, és egy mappába csak azonos .NET verziójú csomagok telepíthetők.", "Error! Package '{0}' runs on .NET {1}, the configured packages of the target directory on .NET {2}, and only packages of the same .NET version can be installed into one directory.");

        /// <summary>
        /// {0} package, {1} version and {2} target directory, in the same order in both languages.
        /// Only {0} and {2} are quoted.
        /// </summary>
        public static string InstallPackageStarting => Translate("Csomag telepítése: '{0}'. Verzió: {1}. Célkönyvtár: '{2}'.", "Installing package '{0}'. Version: {1}. Target directory: '{2}'.");

        /// <summary>
        /// The header of a dry-run listing. It takes the package and version in the same order as
        /// InstallPackageDryRunEmpty, which replaces the listing when nothing would be installed.
        /// </summary>
        public static string InstallPackageDryRun => Translate("Próbafutás. A(z) '{0}' csomag {1} verziójából a következő fájlok telepítése történne meg:", "Dry run. The following files of package '{0}' version {1} would be installed:");

        /// <summary>
        /// One line per file under the dry-run header: {0}, {1} and {2} in parentheses. With no
        /// format string, an integer in {1} prints through its default format without group
        /// separators, so ("a.dll", 1024, "z") gives "a.dll (1024 bytes, z)".
        /// </summary>
        public static string InstallPackageDryRunItem => Translate("{0} ({1} bájt, {2})", "{0} ({1} bytes, {2})");

        public static string InstallPackageDryRunEmpty => Translate("A(z) '{0}' csomag {1} verziója nem tartalmaz telepíthető fájlt.", "Package '{0}' version {1} contains no installable file.");

        public static string InstallPackageCompleted => Translate("A csomag telepítése befejeződött.", "Package installation completed.");

        public static string InstallPackageFailed => Translate("A csomag telepítése nem sikerült.", "Package installation failed.");

        /// <summary>
        /// Has the same texts as Download near the top. They are two separate properties, so
        /// editing one leaves the other as it is.
        /// </summary>
        public static string DownloadRepoFile => Translate("Letöltés", "Download");

        public static string DownloadFrom => Translate("Letöltés innen: '{0}'", "Download from '{0}'");

        /// <summary>
        /// The Repo* texts below begin with a short category word and a dash, such as "Verzió -" or
        /// "Csatorna -", in both languages, keeping messages of one kind grouped when listed
        /// together.
        /// </summary>
        public static string RepoChannelVersionDownloadFailed => Translate("Verzió - Nem sikerült lekérni a csatorna verzióját.", "Version - Failed to retrieve the channel version.");

        public static string RepoNoChannelsAvailable => Translate("Csatorna - Egyetlen csatornát sem sikerült letölteni a tárolóból.", "Channel - Failed to download any channel from the repository.");

        public static string RepoPackageListDownloadFailed => Translate("Csatorna - Nem sikerült lekérni a csomaglistát.", "Channel - Failed to retrieve the package list.");

        /// <summary>
        /// No slot. It names the repository URL as the second value required alongside an SQL
        /// source.
        /// </summary>
        public static string RepoSqlUrlRequired => Translate("SQL forrás esetén a tároló URL-jét is meg kell adni.", "The repository URL must also be specified when using an SQL source.");

        public static string RepoSqlQueryFailed => Translate("SQL forrás - Hiba történt a tároló lekérdezése közben: {0}", "SQL source - An error occurred while querying the repository: {0}");

        /// <summary>
        /// StoreRepoFileInfo and StoreRepoFileChunk have identical Hungarian texts and differ only
        /// in English.
        /// </summary>
        public static string StoreRepoFileInfo => Translate("Tárolás adatbázisban", "Store file info in database");

        public static string StoreRepoFileChunk => Translate("Tárolás adatbázisban", "Store file chunk in database");

        /// <summary>
        /// {0} takes the error message. The second text below carries the details as a separate
        /// line of output.
        /// </summary>
        public static string UnhandledError => Translate("Hiba! Ismeretlen hiba történt: {0}", "Error! An unhandled error occurred: {0}");

        /// <summary>
        /// The literal is only "{0}" in both languages, so the result is the argument's text
        /// unchanged. Using it as the format and the detail as the argument means braces inside the
        /// detail are never read as format items, because string.Format does not re-parse argument
        /// values.
        /// </summary>
        public static string UnhandledErrorDetail => Translate("{0}", "{0}");

        /// <summary>
        /// The file-operation errors share one shape: {0} is the path or file and {1} the error
        /// text. CopyFileError below is the exception and takes three values: source, destination
        /// and error.
        /// </summary>
        public static string ExtractFileError => Translate("Hiba! Nem lehet kicsomagolni a fájlt: {0}. Hiba: {1}", "Error! Unable to extract file: {0}. Error: {1}");

        public static string MoveFileError => Translate("Hiba! Nem lehet mozgatni a fájlt: {0}. Hiba: {1}", "Error! Unable to move file: {0}. Error: {1}");

        public static string CreateDirectoryError => Translate("Hiba! Nem lehet létrehozni a könyvtárat: {0}. Hiba: {1}", "Error! Unable to create directory: {0}. Error: {1}");

        /// <summary>
        /// Three slots: {0} source, {1} destination, {2} error. Both languages quote the two paths,
        /// so paths containing spaces stay readable.
        /// </summary>
        public static string CopyFileError => Translate("Hiba! Nem lehet másolni a fájlt. Innen: '{0}', ide: '{1}'. Hiba: {2}", "Error! Unable to copy file. From: '{0}', To: '{1}'. Error: {2}");

        public static string DeleteFileError => Translate("Hiba! Nem lehet törölni a fájlt: {0}. Hiba: {1}", "Error! Unable to delete file: {0}. Error: {1}");

        public static string DeleteDirectoryError => Translate("Hiba! Nem lehet törölni a könyvtárat: {0}. Hiba: {1}", "Error! Unable to delete directory: {0}. Error: {1}");

        public static string DownloadFileError => Translate("Hiba! Nem lehet letölteni a fájlt: {0}. Hiba: {1}", "Error! Unable to download file: {0}. Error: {1}");

        /// <summary>
        /// A full sentence with no slot. It can be shown next to any of the error texts above when
        /// the failure is a missing write right.
        /// </summary>
        public static string AccessDeniedHint => Translate("A jelenlegi felhasználónak nincs írási joga ehhez az elemhez.", "The current user has no write right for this item.");

        public static string ElevationRequired => Translate("A frissítéshez emelt szintű (rendszergazdai) jogosultság szükséges.", "The update requires elevated (administrator) rights.");

        /// <summary>
        /// A lead-in line ending in a colon, with no slot. The items it introduces have to be
        /// printed after it as separate output.
        /// </summary>
        public static string ElevationRequiredPaths => Translate("A következő elemek nem írhatók a jelenlegi jogosultsággal:", "The following items cannot be written with the current rights:");

        public static string ElevationAlreadyElevated => Translate("A frissítés már emelt szinten fut, de a fájlok így sem írhatók. Ellenőrizze a célmappa jogosultságait.", "The update already runs elevated, but the files are still not writable. Check the rights of the target directory.");

        /// <summary>
        /// {0} is the only slot. It is placed in parentheses mid-sentence, so a short value fits
        /// best.
        /// </summary>
        public static string ElevationStarted => Translate("A frissítés emelt szintű folytatása elindult ({0}). Kérem várjon.", "The elevated update has started ({0}). Please wait.");

        public static string ElevationCancelled => Translate("Az emelt szintű futtatás elutasításra került, a frissítés nem folytatható.", "The elevated run was declined, so the update cannot continue.");

        /// <summary>
        /// {0} receives the error. The text states that the elevated run could not start, which
        /// differs from ElevationCancelled, where the request was declined.
        /// </summary>
        public static string ElevationFailed => Translate("Az emelt szintű futtatás nem indítható el. Hiba: {0}", "The elevated run cannot be started. Error: {0}");

        /// <summary>
        /// The window title names the product in both languages. Only the word after the dash is
        /// translated.
        /// </summary>
        public static string ElevationFormCaption => Translate("Gardatra Frissítő - Jogosultság", "Gardatra Updater - Rights");

        public static string ElevationButton => Translate("Folytatás rendszergazdaként", "Continue as administrator");

        /// <summary>
        /// Ends with a full stop although it is a button text, unlike ElevationButton above, which
        /// has none.
        /// </summary>
        public static string ElevationCancelButton => Translate("A frissítés megszakítása.", "Cancel the update.");

        public static string CreateArchiveError => Translate("Hiba! Nem lehet létrehozni az archív fájlt: {0}. Hiba: {1}", "Error! Unable to create archive file: {0}. Error: {1}");

        public static string ForcedUpdateMode => Translate("Frissítések kikényszerítése", "Forced update mode");

        /// <summary>
        /// EXISTS is kept in capitals in both languages. It is the same marker that
        /// MenuPackageModeOn further down abbreviates as (E).
        /// </summary>
        public static string OnDemandInstallMode => Translate("Rejtett (EXISTS) csomagok telepítésének kikényszerítése", "Forced install of hidden (EXISTS) packages");

        public static string EnumerateLocalRepoFiles => Translate("Helyi fájlok felsorolása", "Enumerate local repo files");

        /// <summary>
        /// {0} receives the archive target. The English says "into" where the Hungarian puts the
        /// value after a colon, but both need the same single argument.
        /// </summary>
        public static string ArchiveInProgress => Translate("Archiválás folyamatban: {0}", "Archiving into: {0}");

        /// <summary>
        /// The Windows service texts come in two kinds. The plural forms have no slot and frame a
        /// whole batch. The singular forms name one service in {0}, and the failure forms add the
        /// error as {1}.
        /// </summary>
        public static string WindowsServices => Translate("Windows szolgáltatások", "Windows services");

        public static string WindowsServicesEnumerating => Translate("Windows szolgáltatások listázása", "Windows services enumerating");

        /// <summary>
        /// {0} is the service name, placed in parentheses. An empty name prints as "()".
        /// </summary>
        public static string WindowsServiceNotExists => Translate("Windows szolgáltatás ({0}) nem létezik", "Windows service ({0}) does not exist");

        public static string WindowsServiceAccessDenied => Translate("A Windows szolgáltatás ({0}) nem kezelhető a jelenlegi jogosultsággal", "The Windows service ({0}) cannot be controlled with the current rights");

        public static string WindowsServicesElevationRequired => Translate("A Windows szolgáltatások kezeléséhez emelt szintű (rendszergazdai) jogosultság szükséges.", "Handling the Windows services requires elevated (administrator) rights.");

        public static string WindowsServicesStarting => Translate("Windows szolgáltatások indítása", "Windows services starting");

        public static string WindowsServiceStarting => Translate("Windows szolgáltatás ({0}) indítása", "Windows service ({0}) starting");

        public static string WindowsServicesStarted => Translate("Windows szolgáltatások elindítva", "Windows services started");

        /// <summary>
        /// {0} service name, {1} error, in the same order in both languages. The stop variant
        /// further down has the same shape.
        /// </summary>
        public static string WindowsServiceStartFailed => Translate("Hiba! Nem lehet elindítani a Windows szolgáltatást ({0}): {1}", "Error! Unable to start Windows service ({0}): {1}");

        public static string WindowsServicesStopping => Translate("Windows szolgáltatások leállítása", "Windows services stopping");

        public static string WindowsServicesStopped => Translate("Windows szolgáltatások leállítva", "Windows services stopped");

        public static string WindowsServiceStopping => Translate("Windows szolgáltatás ({0}) leállítása", "Windows service ({0}) stopping");

        public static string WindowsServiceStopped => Translate("Windows szolgáltatás ({0}) leállítva", "Windows service ({0}) stopped");

        public static string WindowsServiceStopFailed => Translate("Hiba! Nem lehet leállítani a Windows szolgáltatást ({0}): {1}", "Error! Unable to stop Windows service ({0}): {1}");

        /// <summary>
        /// The IIS texts follow the Windows service pattern. The plural ones have no slot, the
        /// singular ones take the site or application pool name in {0}, and the failures add the
        /// error in {1}.
        /// </summary>
        public static string IISSites => Translate("IIS webhelyek", "IIS sites");

        public static string IISSitesEnumerating => Translate("IIS webhelyek listázása", "IIS sites enumerating");

        /// <summary>
        /// IISNotInstalled and IISNotElevated describe a skipped or risky run rather than a
        /// failure. Neither carries the "Error!" prefix used by the failure texts.
        /// </summary>
        public static string IISNotInstalled => Translate("Az IIS nincs telepítve ezen a gépen, az IIS webhelyek kezelése kimarad", "IIS is not installed on this computer, IIS site handling is skipped");

        public static string IISNotElevated => Translate("Az IIS webhelyek kezeléséhez rendszergazdai jogosultság kell, a műveletek meghiúsulhatnak", "Administrator privileges are required to handle IIS sites, the operations may fail");

        public static string IISElevationRequired => Translate("Az IIS webhelyek kezeléséhez emelt szintű (rendszergazdai) jogosultság szükséges.", "Handling the IIS sites requires elevated (administrator) rights.");

        public static string IISQueryFailed => Translate("Hiba! Nem lehet lekérdezni az IIS webhelyeket: {0}", "Error! Unable to query IIS sites: {0}");

        /// <summary>
        /// {0} receives the rejected site name, shown in parentheses.
        /// </summary>
        public static string IISSiteNameInvalid => Translate("Érvénytelen IIS webhely név ({0})", "Invalid IIS site name ({0})");

        public static string IISSiteNotExists => Translate("IIS webhely ({0}) nem létezik", "IIS site ({0}) does not exist");

        public static string IISSitesStarting => Translate("IIS webhelyek indítása", "IIS sites starting");

        public static string IISSiteStarting => Translate("IIS webhely ({0}) indítása", "IIS site ({0}) starting");

        public static string IISSitesStarted => Translate("IIS webhelyek elindítva", "IIS sites started");

        public static string IISSiteStartFailed => Translate("Hiba! Nem lehet elindítani az IIS webhelyet ({0}): {1}", "Error! Unable to start IIS site ({0}): {1}");

        public static string IISSitesStopping => Translate("IIS webhelyek leállítása", "IIS sites stopping");

        public static string IISSiteStopping => Translate("IIS webhely ({0}) leállítása", "IIS site ({0}) stopping");

        public static string IISSitesStopped => Translate("IIS webhelyek leállítva", "IIS sites stopped");

        public static string IISSiteStopFailed => Translate("Hiba! Nem lehet leállítani az IIS webhelyet ({0}): {1}", "Error! Unable to stop IIS site ({0}): {1}");

        /// <summary>
        /// {0} is the site whose application pools could not be listed, and {1} the error.
        /// </summary>
        public static string IISApplicationPoolsFailed => Translate("Hiba! Nem lehet listázni az IIS webhely ({0}) alkalmazáskészleteit: {1}", "Error! Unable to enumerate the application pools of IIS site ({0}): {1}");

        public static string IISApplicationPoolStarting => Translate("IIS alkalmazáskészlet ({0}) indítása", "IIS application pool ({0}) starting");

        public static string IISApplicationPoolStartFailed => Translate("Hiba! Nem lehet elindítani az IIS alkalmazáskészletet ({0}): {1}", "Error! Unable to start IIS application pool ({0}): {1}");

        public static string IISApplicationPoolStopping => Translate("IIS alkalmazáskészlet ({0}) leállítása", "IIS application pool ({0}) stopping");

        public static string IISApplicationPoolStopFailed => Translate("Hiba! Nem lehet leállítani az IIS alkalmazáskészletet ({0}): {1}", "Error! Unable to stop IIS application pool ({0}): {1}");

        /// <summary>
        /// Starts in lower case and has no full stop, so it reads as a fragment. Used as {1} of
        /// IISSiteStopFailed with site S, it gives "Error! Unable to stop IIS site (S): waiting for
        /// the state change timed out".
        /// </summary>
        public static string IISStateTimeout => Translate("az állapotváltásra várakozás túllépte a megadott időt", "waiting for the state change timed out");

        /// <summary>
        /// The word appcmd is literal text in the message, and {0} follows it. The slot therefore
        /// receives only what comes after the command name.
        /// </summary>
        public static string IISCommandTimeout => Translate("Az IIS parancs túllépte a megadott időt: appcmd {0}", "The IIS command timed out: appcmd {0}");

        /// <summary>
        /// Three slots: {0} the appcmd arguments, {1} the exit code, {2} a further text after the
        /// colon. With no format string, an integer exit code prints in its default decimal form,
        /// so a negative code keeps its minus sign.
        /// </summary>
        public static string IISCommandFailed => Translate("Az IIS parancs hibára futott (appcmd {0}), kilépési kód: {1}: {2}", "The IIS command failed (appcmd {0}) with exit code {1}: {2}");

        /// <summary>
        /// {0} the appcmd arguments and {1} the error. It differs from IISCommandFailed, which also
        /// carries an exit code.
        /// </summary>
        public static string IISCommandError => Translate("Az IIS parancs nem indítható (appcmd {0}): {1}", "The IIS command cannot be started (appcmd {0}): {1}");

        public static string ConfigError => Translate("Hiba! Érvénytelen konfiguráció!", "Error! Invalid configuration!");

        /// <summary>
        /// No slot. The literal --config=&lt;path&gt; has angle brackets, which string.Format
        /// leaves alone because only braces are special. The option name stays untranslated, and
        /// only the word inside the brackets changes language.
        /// </summary>
        public static string ConfigFileArgumentMissing => Translate("Hiba! A --config kapcsolóhoz meg kell adni a konfigurációs fájl útvonalát: --config=<útvonal>", "Error! The --config option needs the path of the configuration file: --config=<path>");

        /// <summary>
        /// No slot, so a repeated option is reported without naming the values given.
        /// </summary>
        public static string ConfigFileArgumentRepeated => Translate("Hiba! A --config kapcsoló csak egyszer adható meg!", "Error! The --config option can be given only once!");

        /// <summary>
        /// ConfigFileNotFound and ConfigFileUnreadable both quote the path in {0}, so leading or
        /// trailing spaces in it stay visible.
        /// </summary>
        public static string ConfigFileNotFound => Translate("Hiba! A --config kapcsolóval megadott konfigurációs fájl nem található: '{0}'", "Error! The configuration file given with --config was not found: '{0}'");

        public static string ConfigFileUnreadable => Translate("Hiba! A --config kapcsolóval megadott konfigurációs fájl nem olvasható: '{0}'", "Error! The configuration file given with --config cannot be read: '{0}'");

        public static string ConfigErrorDirectoryEmpty => Translate("Kötelező megadni: {0}!", "Directory path is mandatory: {0}!");

        public static string ConfigErrorDirectoryInvalid => Translate("Érvénytelen elérési út: '{0}'", "Invalid directory path: '{0}'");

        public static string ConfigErrorDirectoryAccess => Translate("A mappa nem létezik, vagy nem elérhető: '{0}'", "Failed to create directory: '{0}'");

        /// <summary>
        /// The 1-32 range exists here only as words inside the message. Nothing in this class
        /// checks it, so the text has to be edited together with whatever limit it describes.
        /// </summary>
        public static string ConfigErrorThreadsCount => Translate("Hiba! A ThreadsCount értéke érvénytelen (1-32 között kell lennie)!", "Error! The ThreadsCount value is invalid (must be between 1-32)!");

        public static string ConfigErrorNoPackages => Translate("Hiba! Nincsenek megadva frissítendő komponensek (Packages)!", "Error! No updateable components specified (Packages)!");

        /// <summary>
        /// {0} receives the package list. This warning is about packages that will not be saved,
        /// while the next one is about packages already in the configuration.
        /// </summary>
        public static string ConfigWarningPackagesNotPublished => Translate("Figyelem! A kiválasztott csatorna vagy verzió nem tartalmazza, ezért nem kerül mentésre: {0}", "Warning! Not published by the selected channel or version, so it is not saved: {0}");

        /// <summary>
        /// Names the same {0} list as the warning above but also tells the user how to clear it.
        /// Both variants end with that instruction as a second sentence.
        /// </summary>
        public static string ConfigWarningPackagesMissingFromRepo => Translate("Figyelem! A beállításban szerepel, de a kiválasztott csatorna vagy verzió nem tartalmazza: {0}. A frissítés emiatt hibával leáll; vegye ki a kijelölésüket.", "Warning! In the configuration, but not published by the selected channel or version: {0}. The update stops with an error on these; untick them.");

        /// <summary>
        /// {0} is one string holding the differing selections. How they are grouped and separated
        /// is up to the caller.
        /// </summary>
        public static string ConfigErrorMixedDotNetVersions => Translate("Hiba! Egy mappába csak azonos .NET verziójú csomagok telepíthetők, a kijelöltek viszont eltérnek: {0}. Vegye ki az egyik verzió csomagjainak kijelölését.", "Error! Only packages of the same .NET version can be installed into one directory, but the selected ones differ: {0}. Untick the packages of one of the versions.");

        /// <summary>
        /// Three slots: {0} package, {1} its .NET version, {2} the .NET version of the selected
        /// packages. InstallPackageDotNetVersionMismatch uses the same order, with {2} taken from
        /// the configured packages instead of the selected ones.
        /// </summary>
        public static string ConfigWarningDotNetVersionRefused => Translate("Figyelem! A(z) {0} csomag .NET {1} verziójú, a kijelöltek .NET {2} verziójúak, és egy mappába csak azonos .NET verziójú csomagok telepíthetők.", "Warning! Package {0} runs on .NET {1}, the selected ones on .NET {2}, and only packages of the same .NET version can be installed into one directory.");

        /// <summary>
        /// Two slots: {0} the version of the package that cannot be ticked, {1} that of the ticked
        /// ones. There is no package name, so the text is meant to appear next to the package it
        /// refers to.
        /// </summary>
        public static string ConfigPackageDotNetVersionBlocked => Translate("Nem jelölhető ki: .NET {0} verziójú, a kijelölt csomagok .NET {1} verziójúak.", "Cannot be ticked: runs on .NET {0}, the selected packages on .NET {1}.");

        /// <summary>
        /// Appends a parenthesised marker to {0}. A name "N" becomes "N (not published)" in English
        /// and "N (nem publikált)" in Hungarian.
        /// </summary>
        public static string ConfigPackageNotPublishedName => Translate("{0} (nem publikált)", "{0} (not published)");

        public static string ConfigPackagesNotPublishedGroup => Translate("Nem publikált csomagok", "Not published packages");

        /// <summary>
        /// Ends with the single ellipsis character U+2026 rather than three dots. It takes one
        /// column in a fixed-width display where "..." would take three.
        /// </summary>
        public static string ConfigPackagesFilterCue => Translate("Szűrés megnevezésre…", "Filter by name…");

        public static string ConfigErrorChannelRequired => Translate("Hiba! A frissítési csatornát (Channel) kötelező megadni!", "Error! The update channel (Channel) is required!");

        public static string ConfigErrorVersionInvalid => Translate("Hiba! A megadott verzió (Version) érvénytelen!", "Error! The configured version (Version) is invalid!");

        /// <summary>
        /// A short lower-case label with no slot, shown in place of a version number when none is
        /// pinned.
        /// </summary>
        public static string VersionFollowChannel => Translate("csatorna alapján", "channel default");

        public static string ConfigErrorNoRepo => Translate("No repository specified. Please set either RepoUrl or RepoConnectionString in the settings.", "No repository specified. Please set either RepoUrl or RepoConnectionString in the settings.");

        public static string ConfigErrorRepoUrlInvalid => Translate("Forrás HTTP(S) - Hibás a forrás URL!", "HTTP(S) source - The source URL is invalid!");

        public static string ConfigErrorSelfUpdateRepoUrlInvalid => Translate("Az Updater frissítő repository URL (SelfUpdateRepoUrl) érvénytelen!", "The self-update repository URL (SelfUpdateRepoUrl) is invalid!");

        /// <summary>
        /// {0} the rejected value, {1} the list of valid values. Both are inserted as given, so the
        /// caller decides how the valid values are separated.
        /// </summary>
        public static string ConfigErrorDefaultCommandInvalid => Translate("Az alapértelmezett parancs (DefaultCommand) érvénytelen: {0}. Lehetséges értékek: {1}.", "The default command (DefaultCommand) is invalid: {0}. Valid values: {1}.");

        public static string ConfigErrorRepoSqlRequired => Translate("Forrás SQL - A forrást kötelező megadni!", "SQL source - The source is required!");

        /// <summary>
        /// The authentication names have no slot. They read as display labels for the two login
        /// modes.
        /// </summary>
        public static string ConnectionStringAuthenticationWindows => Translate("Windows-hitelesítés", "Windows authentication");

        public static string ConnectionStringAuthenticationSql => Translate("SQL Server-hitelesítés", "SQL Server authentication");

        public static string ConnectionStringErrorInvalid => Translate("Hiba! A kapcsolati karakterlánc érvénytelen: {0}", "Error! The connection string is invalid: {0}");

        /// <summary>
        /// Data Source and User ID stay in English inside the Hungarian text because they are
        /// connection-string keyword names.
        /// </summary>
        public static string ConnectionStringErrorServerRequired => Translate("Hiba! A kiszolgálót (Data Source) kötelező megadni!", "Error! The server (Data Source) is required!");

        public static string ConnectionStringErrorUserRequired => Translate("Hiba! SQL Server-hitelesítésnél a felhasználónevet (User ID) kötelező megadni!", "Error! SQL Server authentication requires the user name (User ID)!");

        /// <summary>
        /// {0} names the target, followed by the single ellipsis character. The result is one line
        /// to be replaced or followed by one of the outcome texts below.
        /// </summary>
        public static string ConnectionStringTesting => Translate("Kapcsolódás: {0}…", "Connecting to {0}…");

        /// <summary>
        /// {0} is placed in parentheses. RepoFile is written the same way in both languages because
        /// it is a table name.
        /// </summary>
        public static string ConnectionStringTestOk => Translate("A kapcsolat rendben ({0}), a frissítési forrás (RepoFile tábla) olvasható.", "Connection OK ({0}), the update repository (RepoFile table) is readable.");

        public static string ConnectionStringTestConnectFailed => Translate("Hiba! Nem sikerült kapcsolódni: {0}", "Error! The connection failed: {0}");

        /// <summary>
        /// Unlike ConnectionStringTestConnectFailed, this case reports that the connection itself
        /// was made. {0} carries the error from reading the table.
        /// </summary>
        public static string ConnectionStringTestNoRepository => Translate("Hiba! A kapcsolat létrejött, de a frissítési forrás (RepoFile tábla) nem olvasható: {0}", "Error! Connected, but the update repository (RepoFile table) cannot be read: {0}");

        /// <summary>
        /// ConfigSampleCreated takes the path of the created file in {0}.
        /// ConfigSampleEditAndRestart has no slot and can follow it as a second line.
        /// </summary>
        public static string ConfigSampleCreated => Translate("Minta konfiguráció létrehozva: {0}", "Sample configuration created: {0}");

        public static string ConfigSampleEditAndRestart => Translate("Állítsa be a RepoConnectionString értékét, majd indítsa újra a programot.", "Configure RepoConnectionString, then restart the application.");

        public static string ConfigSampleCreateFailed => Translate("Nem sikerült létrehozni a minta konfigurációt: {0}", "Failed to create the sample configuration: {0}");

        public static string SelectTargetDirectory => Translate("Válassza ki a cél könyvtárat", "Select target directory");

        /// <summary>
        /// Identical in both languages, so switching the language never changes it.
        /// </summary>
        public static string StatusOk => Translate("OK", "OK");

        public static string ConfigResetCaption => Translate("Alapértelmezett értékek visszaállítása", "Restore default values");

        /// <summary>
        /// \n\n leaves one blank line between the question and the paragraph that explains what is
        /// reset. It is a bare line feed, not the \r\n used in UnlistedFileRemoveError.
        /// </summary>
        public static string ConfigResetConfirm => Translate("Biztosan visszaállítja az összes beállítást az alapértelmezett értékekre?\n\nA frissítési forrás, a csatorna, a csomagok kijelölése, a célmappa és a Speciális fül értékei is visszaállnak. A visszaállítás azonnal mentésre kerül, a Mégse gomb nem vonja vissza.", "Do you really want to restore all settings to their default values?\n\nThe update source, the channel, the selected packages, the target directory and the values of the Advanced tab are all reset. The reset is saved at once; Cancel does not undo it.");

        /// <summary>
        /// TitleAdminMode is the same in both languages, and TitlePackageMode below has its own
        /// Hungarian form.
        /// </summary>
        public static string TitleAdminMode => Translate("admin", "admin");

        public static string TitlePackageMode => Translate("csomag", "package");

        public static string StatusTargetDirectory => Translate("Cél mappa", "Target directory");

        public static string StatusTempDirectory => Translate("Ideiglenes mappa", "Temporary directory");

        /// <summary>
        /// OnlineHelpUpdateFailed states the outcome and OnlineHelpOffer asks the question.
        /// OnlineHelpOpenFailed below carries the reason in {0} when opening the help does not
        /// succeed.
        /// </summary>
        public static string OnlineHelpUpdateFailed => Translate("A frissítés hibával ért véget.", "The update ended with an error.");

        public static string OnlineHelpOffer => Translate("Szeretné megnézni az online súgóban, hogyan hárítható el a hiba?", "Would you like to see in the online help how to fix this error?");

        public static string OnlineHelpOpenFailed => Translate("A súgó nem nyitható meg: {0}", "The online help cannot be opened: {0}");

        public static string ErrorFormCaption => Translate("Gardatra Frissítő - Hiba", "Gardatra Updater - Error");

        /// <summary>
        /// The show and hide texts are a pair for one toggle, so both should stay of similar length
        /// in each language.
        /// </summary>
        public static string ErrorFormShowDetails => Translate("Részletek megjelenítése", "Show details");

        public static string ErrorFormHideDetails => Translate("Részletek elrejtése", "Hide details");

        /// <summary>
        /// ErrorFormYes and ErrorFormNo have the same texts as MenuKeyYes and MenuKeyNo further
        /// down. They are still separate properties, so each can be changed on its own.
        /// </summary>
        public static string ErrorFormYes => Translate("Igen", "Yes");

        public static string ErrorFormNo => Translate("Nem", "No");

        public static string ErrorFormClose => Translate("Bezárás", "Close");

        /// <summary>
        /// The Menu* texts cover the interactive settings screen: window title, tab names, field
        /// labels, status lines and the key hints near the bottom.
        /// </summary>
        public static string MenuTitle => Translate("Gardatra Frissítő - Beállítások", "Gardatra Updater - Settings");

        public static string MenuTabGeneral => Translate("Általános", "General");

        public static string MenuTabAdvanced => Translate("Speciális", "Advanced");

        public static string MenuSource => Translate("Forrás", "Source");

        public static string MenuDefaultCommand => Translate("Alapértelmezett parancs", "Default command");

        /// <summary>
        /// The None option has no command word of its own and is described only in words.
        /// </summary>
        public static string MenuDefaultCommandNone => Translate("Nincs (frissítés a beállítások szerint)", "None (update by these settings)");

        /// <summary>
        /// Each of these options starts with a command word that stays untranslated in both
        /// languages, followed by a translated explanation in parentheses.
        /// </summary>
        public static string MenuDefaultCommandCheckUpdate => Translate("check-update (újabb verzió keresése, frissítés nélkül)", "check-update (check for a newer version, without updating)");

        public static string MenuDefaultCommandInstallPackage => Translate("install-package (egy csomag telepítése)", "install-package (install a single package)");

        public static string MenuDefaultCommandConfig => Translate("config (ez a beállítások menü)", "config (this settings menu)");

        public static string MenuDefaultCommandList => Translate("list (almappák konfigurációinak frissítése)", "list (update the configurations in subfolders)");

        /// <summary>
        /// {0} appears twice in each text and both are filled from the one argument. With "list"
        /// the English text ends "'Gardatra.Updater.Console.exe &lt;arguments&gt;' is
        /// 'Gardatra.Updater.Console.exe list &lt;arguments&gt;'".
        /// </summary>
        public static string MenuDefaultCommandHint => Translate("Parancs nélküli indításkor a(z) '{0}' parancs fut, a parancssor argumentumaival: 'Gardatra.Updater.Console.exe <argumentumok>' ugyanaz, mint 'Gardatra.Updater.Console.exe {0} <argumentumok>'.", "Started without a command, the updater runs '{0}' with the arguments of the command line: 'Gardatra.Updater.Console.exe <arguments>' is 'Gardatra.Updater.Console.exe {0} <arguments>'.");

        /// <summary>
        /// No slot. Unlike MenuDefaultCommandHint, it describes the list command in full sentences,
        /// including that saving drops the other settings.
        /// </summary>
        public static string MenuDefaultCommandListHint => Translate("A munkakönyvtár és az almappái updater konfigurációi listázódnak, és egyenként frissíthetők. A lista előtt az updater frissíti magát a konfiguráció önfrissítési címéről (SelfUpdateRepoUrl). Más beállítás ezzel a paranccsal nem tárolódik: mentéskor törlődik a konfigurációból.", "The updater configurations of the working directory and its subfolders are listed and can be updated one by one. Before the list, the updater updates itself from the self-update repository of the configuration (SelfUpdateRepoUrl). No other setting is kept with this command: saving removes them from the configuration.");

        public static string MenuRepoType => Translate("Típus", "Type");

        public static string MenuRepoUrl => Translate("Cím", "URL");

        public static string MenuRepoConnection => Translate("Kapcsolat", "Connection");

        public static string MenuChannel => Translate("Csatorna", "Channel");

        public static string MenuVersion => Translate("Verzió", "Version");

        public static string MenuPackages => Translate("Csomagok", "Packages");

        public static string MenuTarget => Translate("Cél", "Target");

        public static string MenuTargetDirectory => Translate("Mappa", "Directory");

        /// <summary>
        /// The labels from here on are kept short because they sit in a fixed-width column. The
        /// English forms are often shorter than the Hungarian ones, for example "Threads" against
        /// "Szálak száma".
        /// </summary>
        public static string MenuThreadsCount => Translate("Szálak száma", "Threads");

        public static string MenuArchivesCount => Translate("Archívumok száma", "Archives");

        public static string MenuLogLevel => Translate("Naplózási szint", "Log level");

        public static string MenuTempDirectory => Translate("Átmeneti mappa", "Temporary directory");

        /// <summary>
        /// {0} receives the version shown after the label. The text is the same apart from the
        /// translated word "Updater verzió" versus "Updater version".
        /// </summary>
        public static string MenuUpdaterVersion => Translate("Updater verzió: {0}", "Updater version: {0}");

        public static string MenuStatus => Translate("Állapot", "Status");

        public static string MenuQuerying => Translate("A tároló lekérdezése folyamatban...", "Querying the repository...");

        public static string MenuRestoring => Translate("Az alapértelmezett értékek visszaállítása...", "Restoring the default values...");

        /// <summary>
        /// Three count texts: {0} alone for selected or listed counts, and
        /// MenuPackagesSelectedDotNet adds the .NET version as {1}. Arguments (3, "X") give "3
        /// selected, .NET X".
        /// </summary>
        public static string MenuPackagesSelected => Translate("{0} kijelölve", "{0} selected");

        public static string MenuPackagesSelectedDotNet => Translate("{0} kijelölve, .NET {1}", "{0} selected, .NET {1}");

        public static string MenuPackagesListed => Translate("{0} listázva", "{0} listed");

        /// <summary>
        /// MenuCurrentMark is a parenthesised marker for appending to a value. MenuCurrentValue and
        /// MenuNewValue are bare labels for two values side by side.
        /// </summary>
        public static string MenuCurrentMark => Translate("(jelenlegi)", "(current)");

        public static string MenuCurrentValue => Translate("Jelenlegi", "Current");

        public static string MenuNewValue => Translate("Új", "New");

        /// <summary>
        /// {0} is the lower and {1} the upper bound, and the Hungarian uses them in the same order.
        /// Arguments (1, 32) give "Enter a whole number from 1 to 32." and "1 és 32 közötti egész
        /// számot adjon meg."
        /// </summary>
        public static string MenuNumberRange => Translate("{0} és {1} közötti egész számot adjon meg.", "Enter a whole number from {0} to {1}.");

        public static string MenuWaitForQuery => Translate("Várja meg, amíg a tároló lekérdezése befejeződik.", "Wait until the repository query finishes.");

        public static string MenuCannotSave => Translate("A beállítások a fenti hibák javításáig nem menthetők.", "The settings cannot be saved until the errors above are fixed.");

        /// <summary>
        /// {0} receives the error. MenuSaved and MenuCannotSave around it have no slot.
        /// </summary>
        public static string MenuSaveFailed => Translate("Hiba! A beállítások mentése nem sikerült: {0}", "Error! The settings could not be saved: {0}");

        public static string MenuSaved => Translate("A beállítások mentve.", "The settings were saved.");

        /// <summary>
        /// {0} receives what follows the label.
        /// </summary>
        public static string MenuHelpLink => Translate("Súgó: {0}", "Help: {0}");

        public static string MenuDiscardChanges => Translate("Elveti a nem mentett módosításokat?", "Discard the unsaved changes?");

        /// <summary>
        /// {0} is a number of seconds. MenuClosedTimeout and MenuClosedTimeoutAfterApply further
        /// down count in minutes, so the argument's unit must match the text.
        /// </summary>
        public static string MenuCountdown => Translate("Tétlenség miatt {0} mp múlva mentés nélkül bezárul.", "Closing without saving in {0} s because of inactivity.");

        /// <summary>
        /// The MenuKey* texts are single-word labels for key hints. MenuKeyPage and MenuKeyScroll
        /// share the English "Page" but differ in Hungarian, so the two cannot be merged into one
        /// property.
        /// </summary>
        public static string MenuKeyPage => Translate("Lap", "Page");

        public static string MenuKeyEdit => Translate("Szerkeszt", "Edit");

        public static string MenuKeyOk => Translate("Ok", "Ok");

        public static string MenuKeyApply => Translate("Alkalmaz", "Apply");

        public static string MenuKeyCancel => Translate("Mégse", "Cancel");

        public static string MenuKeyHelp => Translate("Súgó", "Help");

        /// <summary>
        /// Shares the Hungarian "Alapért." with MenuKeyDefaultPreset, while the English texts
        /// differ ("Defaults" against "Default"). The period marks a Hungarian abbreviation.
        /// </summary>
        public static string MenuKeyDefaults => Translate("Alapért.", "Defaults");

        public static string MenuKeyMove => Translate("Mozgás", "Move");

        public static string MenuKeyScroll => Translate("Lapozás", "Page");

        public static string MenuKeySelect => Translate("Kiválaszt", "Select");

        public static string MenuKeyBack => Translate("Vissza", "Back");

        public static string MenuKeyAccept => Translate("Elfogad", "Accept");

        public static string MenuKeyClear => Translate("Töröl", "Clear");

        public static string MenuKeyYes => Translate("Igen", "Yes");

        public static string MenuKeyNo => Translate("Nem", "No");

        public static string MenuKeyTick => Translate("Jelöl", "Tick");

        public static string MenuKeyFilter => Translate("Szűrés", "Filter");

        public static string MenuKeyAll => Translate("Mind", "All");

        public static string MenuKeyNone => Translate("Egyik sem", "None");

        public static string MenuKeyInvert => Translate("Inverz", "Invert");

        public static string MenuKeyInstalledPreset => Translate("Cél alapján", "Target");

        public static string MenuKeyDefaultPreset => Translate("Alapért.", "Default");

        /// <summary>
        /// Column headers shortened to one or two letters in Hungarian ("K", "F.") and to short
        /// words in English. Their widths differ between the languages.
        /// </summary>
        public static string MenuColumnSelected => Translate("K", "Sel");

        public static string MenuColumnFlags => Translate("F.", "Flags");

        public static string MenuColumnName => Translate("Megnevezés", "Name");

        /// <summary>
        /// {0} is the current page and {1} the page count. Arguments (2, 5) give "2/5. oldal" and
        /// "Page 2/5".
        /// </summary>
        public static string MenuPageOf => Translate("{0}/{1}. oldal", "Page {0}/{1}");

        public static string MenuFilter => Translate("Szűrés", "Filter");

        public static string MenuDevPackages => Translate("Dev csomagok", "Dev packages");

        public static string MenuSelectedOnly => Translate("Kijelöltek", "Selected only");

        /// <summary>
        /// MenuNoPackages is shown when the filter leaves nothing. MenuPackagesUnavailable is shown
        /// while no package list is present at all.
        /// </summary>
        public static string MenuNoPackages => Translate("Nincs a szűrésnek megfelelő csomag.", "No package matches the filter.");

        public static string MenuPackagesUnavailable => Translate("A csomaglista a tároló sikeres lekérdezése után érhető el.", "The package list is available once the repository has been queried.");

        public static string MenuSqlConnection => Translate("SQL-kapcsolat", "SQL connection");

        public static string MenuSqlServer => Translate("Kiszolgáló", "Server");

        public static string MenuSqlDatabase => Translate("Adatbázis", "Database");

        public static string MenuSqlAuthentication => Translate("Hitelesítés", "Authentication");

        public static string MenuSqlUser => Translate("Felhasználó", "User");

        /// <summary>
        /// Field labels for the SQL connection form, without slots. The timeout label states
        /// seconds in both languages.
        /// </summary>
        public static string MenuSqlPassword => Translate("Jelszó", "Password");

        public static string MenuSqlEncrypt => Translate("Titkosítás", "Encrypt");

        public static string MenuSqlTrustServerCertificate => Translate("Tanúsítvány elfogadása", "Trust certificate");

        public static string MenuSqlConnectTimeout => Translate("Időkorlát (mp)", "Timeout (s)");

        /// <summary>
        /// Lower-case yes and no for values displayed inside the menu. The key labels MenuKeyYes
        /// and MenuKeyNo are capitalised.
        /// </summary>
        public static string MenuYes => Translate("igen", "yes");

        public static string MenuNo => Translate("nem", "no");

        /// <summary>
        /// No slot. It names the config command as an untranslated word, as ListNotInteractive does
        /// for the list command.
        /// </summary>
        public static string MenuNotInteractive => Translate("Hiba! A config parancs csak interaktív konzolablakban használható: a bemenet és a kimenet nem lehet átirányítva.", "Error! The config command needs an interactive console window: input and output must not be redirected.");

        /// <summary>
        /// {0} receives the unrecognised argument as given.
        /// </summary>
        public static string MenuUnknownArgument => Translate("Hiba! Ismeretlen argumentum: {0}", "Error! Unknown argument: {0}");

        public static string MenuLoadingDefaults => Translate("Nincs konfigurációs fájl; az alapértelmezett beállítások lekérdezése a tárolóból...", "No configuration file; querying the repository for the default settings...");

        /// <summary>
        /// Three slots: {0} setting name, {1} old value, {2} new value, joined by a literal
        /// "-&gt;". Arguments ("ThreadsCount", 4, 8) give "Setting changed: ThreadsCount: 4 -&gt;
        /// 8".
        /// </summary>
        public static string MenuSettingChanged => Translate("Beállítás módosult: {0}: {1} -> {2}", "Setting changed: {0}: {1} -> {2}");

        /// <summary>
        /// A parenthesised word that can be passed as {1} or {2} of MenuSettingChanged, for example
        /// giving "Setting changed: Channel: (none) -&gt; X".
        /// </summary>
        public static string MenuSettingNone => Translate("(nincs)", "(none)");

        public static string MenuConfigFileCreated => Translate("Konfigurációs fájl létrehozva: {0}", "Configuration file created: {0}");

        /// <summary>
        /// MenuClosedSaved takes the path in {0}. MenuClosedCancelled has no slot.
        /// </summary>
        public static string MenuClosedSaved => Translate("A beállítások mentve: {0}", "Settings saved to {0}");

        public static string MenuClosedCancelled => Translate("A beállítások menü mentés nélkül bezárult.", "The config menu was closed without saving.");

        /// <summary>
        /// {0} is a number of minutes. This text and the one after it differ only in whether
        /// anything had been saved before the timeout.
        /// </summary>
        public static string MenuClosedTimeout => Translate("A beállítások menü {0} perc tétlenség után bezárult; semmi nem lett mentve.", "Config menu closed after {0} minutes of inactivity; nothing was saved.");

        public static string MenuClosedTimeoutAfterApply => Translate("A beállítások menü {0} perc tétlenség után bezárult; az utolsó mentés óta tett módosítások nem lettek mentve.", "Config menu closed after {0} minutes of inactivity; the changes since the last save were not saved.");

        /// <summary>
        /// {0} is appended after the opening sentence, so a caller can add the validation detail.
        /// </summary>
        public static string MenuInvalidConfig => Translate("A konfiguráció hibás, megnyílik a beállítások menü. {0}", "The configuration is not valid; opening the config menu. {0}");

        /// <summary>
        /// Names the console executable and the config command literally in both languages, so only
        /// the surrounding sentence is translated.
        /// </summary>
        public static string MenuNoValidConfig => Translate("Nincs érvényes konfiguráció. Futtassa a 'Gardatra.Updater.Console.exe config' parancsot egy konzolablakban.", "No valid configuration. Run 'Gardatra.Updater.Console.exe config' in a console window.");

        /// <summary>
        /// The (E) in the text is the same hidden-package marker described by OnDemandInstallMode
        /// as EXISTS.
        /// </summary>
        public static string MenuPackageModeOn => Translate("Csomag mód: a rejtett (E) csomagok is listázódnak, és az Ok utáni frissítés a kijelölteket telepíti is.", "Package mode: the hidden (E) packages are listed too, and the update after Ok installs the selected ones.");

        public static string MenuUpdateAfterConfig => Translate("Csomag mód: a frissítés az elmentett beállításokkal most lefut.", "Package mode: running the update with the saved settings now.");

        // The installation list
        public static string ListTitle => Translate("Telepítések listája", "Installation list");

        /// <summary>
        /// Two counters: {0} folders searched, {1} configurations found. Arguments (120, 3) give
        /// "Searching: 120 folders searched, 3 configurations found...".
        /// </summary>
        public static string ListScanning => Translate("Keresés: {0} mappa átnézve, {1} konfiguráció található...", "Searching: {0} folders searched, {1} configurations found...");

        public static string ListFolder => Translate("Mappa", "Folder");

        public static string ListOptions => Translate("Kapcsolók", "Options");

        /// <summary>
        /// ListColumnPath through ListColumnChannel are column headers, and ListMultiplePackages is
        /// a lower-case word for the package column.
        /// </summary>
        public static string ListColumnPath => Translate("Útvonal", "Path");

        public static string ListColumnProduct => Translate("Termék", "Product");

        public static string ListColumnFileDate => Translate("Fájl dátuma", "File date");

        public static string ListColumnVersion => Translate("Verzió", "Version");

        public static string ListColumnPackage => Translate("Csomag", "Package");

        public static string ListColumnChannel => Translate("Csatorna", "Channel");

        public static string ListMultiplePackages => Translate("több", "multiple");

        /// <summary>
        /// Wraps {0} with a parenthesised marker. "X" becomes "X (pinned)" and "X (rögzített)".
        /// </summary>
        public static string ListPinnedVersion => Translate("{0} (rögzített)", "{0} (pinned)");

        public static string ListDetails => Translate("Részletek", "Details");

        /// <summary>
        /// The ListDetail* labels have no slot. ListDetailPackageNotFound and ListDetailUnreadable
        /// are the exceptions in tone: a lower-case fragment and a full sentence.
        /// </summary>
        public static string ListDetailConfigFile => Translate("Konfiguráció", "Config file");

        public static string ListDetailTargetDirectory => Translate("Célmappa", "Target directory");

        public static string ListDetailPinnedVersion => Translate("Rögzített verzió", "Pinned version");

        public static string ListDetailLocked => Translate("Zárolva", "Locked");

        public static string ListDetailWindowsServices => Translate("Windows-szolgáltatások", "Windows services");

        public static string ListDetailIISSites => Translate("IIS-webhelyek", "IIS sites");

        public static string ListDetailPackageNotFound => Translate("a fájl nem található", "file not found");

        public static string ListDetailUnreadable => Translate("A konfigurációs fájl nem olvasható.", "The configuration file cannot be read.");

        public static string ListKeyDetails => Translate("Részletek", "Details");

        public static string ListKeyLock => Translate("Zárol", "Lock");

        public static string ListKeyUnlock => Translate("Felold", "Unlock");

        /// <summary>
        /// {0} is placed differently per language: after the question in Hungarian and inside it in
        /// English. Argument "F" gives "Indulhat a frissítés? F" and "Start the update of F?".
        /// </summary>
        public static string ListConfirmUpdate => Translate("Indulhat a frissítés? {0}", "Start the update of {0}?");

        /// <summary>
        /// The L key is named only in this text. Nothing in this class binds it to a key, so it has
        /// to be kept in step by hand.
        /// </summary>
        public static string ListLockedNoUpdate => Translate("Zárolt mappa, a lista nem frissíti: {0}. A zárolás az L billentyűvel oldható fel.", "Locked, the list does not update it: {0}. Press L to unlock it.");

        public static string ListLockSet => Translate("Zárolva: {0}", "Locked: {0}");

        public static string ListLockCleared => Translate("Zárolás feloldva: {0}", "Unlocked: {0}");

        /// <summary>
        /// {0} the folder and {1} the reason, the reason in parentheses. ListLockSet and
        /// ListLockCleared above take only {0}.
        /// </summary>
        public static string ListLockFailed => Translate("A zárolás nem menthető: {0} ({1})", "The lock could not be saved: {0} ({1})");

        /// <summary>
        /// {0} is inserted in parentheses after the word for configuration. It is a single value;
        /// this text does not name the searched folder.
        /// </summary>
        public static string ListNoneFound => Translate("Ebben a mappában és az almappáiban nincs updater console konfiguráció ({0}).", "No updater console configuration ({0}) was found in this folder or its subfolders.");

        public static string ListKeyUpdate => Translate("Frissít", "Update");

        public static string ListKeyRescan => Translate("Újrakeres", "Rescan");

        public static string ListKeyExit => Translate("Kilép", "Exit");

        /// <summary>
        /// {0} is a number of seconds, as in MenuCountdown. ListClosedTimeout at the end counts in
        /// minutes.
        /// </summary>
        public static string ListCountdown => Translate("Tétlenség miatt {0} mp múlva bezárul.", "Closing in {0} s because of inactivity.");

        public static string ListUpdating => Translate("Frissítés: {0}", "Updating: {0}");

        public static string ListUpdateSucceeded => Translate("Sikeres frissítés: {0}", "Update succeeded: {0}");

        /// <summary>
        /// {0} the folder and {1} the exit code. With no format string, an integer code prints in
        /// plain decimal.
        /// </summary>
        public static string ListUpdateFailed => Translate("Sikertelen frissítés: {0} (kilépési kód: {1})", "Update failed: {0} (exit code {1})");

        /// <summary>
        /// {0} the folder and {1} the reason in parentheses, the same layout as ListLockFailed.
        /// </summary>
        public static string ListUpdateNotStarted => Translate("A frissítés nem indítható: {0} ({1})", "The update could not be started: {0} ({1})");

        public static string ListPressAnyKey => Translate("Nyomjon meg egy billentyűt a listához való visszatéréshez.", "Press any key to return to the list.");

        /// <summary>
        /// {0} receives the new version. The text asks for a restart, so the list is not opened
        /// after it in the same run.
        /// </summary>
        public static string ListSelfUpdated => Translate("Az updater frissült, az új verzió: {0}. A lista megnyitásához indítsa el újra.", "The updater has been updated to version {0}. Start it again to open the list.");

        /// <summary>
        /// {0} receives what follows "in the log", in both languages.
        /// </summary>
        public static string ListSelfUpdateFailed => Translate("Az updater nem tudta frissíteni magát, a részletek a naplóban: {0}", "The updater could not update itself; the details are in the log: {0}");

        public static string ListNotInteractive => Translate("Hiba! A list parancs csak interaktív konzolablakban használható: a bemenet és a kimenet nem lehet átirányítva.", "Error! The list command needs an interactive console window: input and output must not be redirected.");

        /// <summary>
        /// No slot. DefaultCommand=list is written literally in both languages, because it is the
        /// configuration value being described.
        /// </summary>
        public static string ListConfigNoUpdate => Translate("A konfiguráció alapértelmezett parancsa a telepítések listája (DefaultCommand=list): nem ír le telepítést, ezért nem frissíthető. A lista parancs nélkül vagy a 'list' paranccsal nyílik meg.", "The default command of the configuration is the installation list (DefaultCommand=list): it describes no installation, so there is nothing to update. The list opens without a command or with the 'list' command.");

        public static string ListFolderNotFound => Translate("Hiba! A mappa nem található: {0}", "Error! Folder not found: {0}");

        /// <summary>
        /// {0} is a number of minutes, matching the minute-based MenuClosedTimeout texts rather
        /// than the second-based countdowns.
        /// </summary>
        public static string ListClosedTimeout => Translate("A telepítések listája {0} perc tétlenség után bezárult.", "The installation list closed after {0} minutes without a key press.");

        /// <summary>
        /// Chooses between the two literals by the value mLanguage has at the moment of the call.
        /// The arguments are string literals the caller has already evaluated, so a property read
        /// costs one comparison and one return. The method is private, so outside code can change
        /// which variant comes back only by calling SetLanguage.
        /// </summary>
        static string Translate(string huText, string enText)
        {
            // A switch on a string uses ordinal, case-sensitive equality. A null value matches no
            // case label and goes to default instead of throwing.
            switch (mLanguage)
            {
                // Only the exact two-character code "hu" reaches the Hungarian literal.
                case "hu":
                    return huText;

                // Returns the same value as the default branch. Removing this case would not
                // change the result for "en".
                case "en":
                    return enText;

                // English is the fallback for every code other than "hu", so an unsupported
                // language still gets a text rather than an exception.
                default:
                    return enText;
            }
        }

        /// <summary>
        /// A static field initializer, which runs before the first access to a static field of the
        /// class. Any property read, including one before SetLanguage, therefore sees "hu" rather
        /// than null. The field is private, so SetLanguage is its only writer.
        /// </summary>
        private static string mLanguage = "hu";
    }
}
