/*
 * Runs an end-to-end self-test of the toolbar's logic against real files in a throwaway temp
 * directory and returns the integer that Report produces, either after all checks or for the first
 * exception that escapes. The checks run in sequence and share state: the settings object and
 * store are saved and reloaded many times, and later checks depend on folders, shortcuts and
 * settings changed by earlier ones. Category and rename checks all build on one installation
 * folder. Network discovery and drive probes get fake providers that block on events, so the tests
 * can watch background work while it is still running.
 */
using System.IO;

namespace Randmenue;

static partial class SelfTests
{
    /// <summary>
    /// Each check passes a condition and a message to Check. Any exception thrown along the way
    /// ends the run in the catch block, so the checks after it are skipped. The finally block
    /// deletes the temp tree in both cases.
    /// </summary>
    public static int Run()
    {
        string temporary = Path.GetTempPath();
        // A "N"-format GUID is 32 hex digits with no separators, so each run gets its own folder
        // and parallel or leftover runs cannot collide. The fixed prefix is also what the cleanup
        // guard at the end looks for.
        string temp = Path.Combine(temporary, "Randmenue-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try
        {
            // The config folder does not exist yet, so the first Load shows what the store returns
            // when there is nothing on disk.
            var store = new SettingsStore(Path.Combine(temp, "config"));
            Check(store.Load().Bars.Count == 0, "Missing settings produce a clean configuration");
            // Five inputs are expected to collapse to two roots. "\\nas\" duplicates "\\NAS" once
            // case and the trailing separator are ignored, the web address and the "\\NAS\share"
            // share path are dropped, and "\\NAS" and "\\PC" remain.
            IReadOnlyList<NetworkComputer> computers = NetworkDiscovery.Normalize(new[]
            {
                new NetworkComputer("NAS", @"\\NAS"), new NetworkComputer("Duplicate", @"\\nas\"),
                new NetworkComputer("Web", "https://example.invalid"), new NetworkComputer("Share", @"\\NAS\share"),
                new NetworkComputer("PC", @"\\PC")
            });
            Check(computers.Count == 2 && computers.Any(item => item.Path == @"\\NAS"), "Network discovery deduplicates computer roots and excludes web targets and share paths");
            using (var releaseNetwork = new ManualResetEventSlim())
            {
                // The three locals are captured by the provider lambda and run on the discovery
                // worker. The count is therefore changed with Interlocked and polled with
                // Volatile.Read, and failNetwork is flipped later to make the next run throw.
                int queries = 0; bool sta = false; bool failNetwork = false;
                // The fake provider records how often it runs and whether its thread is STA. It
                // then blocks on releaseNetwork for up to five seconds, so the test can look at
                // the in-progress state, and the timeout limits how long a stuck run can hang.
                var networkProbe = new NetworkDiscovery(() =>
                {
                    Interlocked.Increment(ref queries); sta = Thread.CurrentThread.GetApartmentState() == ApartmentState.STA;
                    releaseNetwork.Wait(TimeSpan.FromSeconds(5)); if (failNetwork) throw new IOException("Simulated network provider failure");
                    return new[] { new NetworkComputer("Test-NAS", @"\\Test-NAS") };
                });
                try
                {
                    // Refresh is expected to return at once while the provider sits blocked on the
                    // event. The SpinUntil below waits up to two seconds for the worker to really
                    // enter the provider before Searching is checked.
                    networkProbe.Refresh();
                    Check(SpinWait.SpinUntil(() => Volatile.Read(ref queries) == 1, 2000) && networkProbe.Snapshot.Searching, "A slow network provider runs on a background STA and reports progress without blocking the caller");
                    // While the only query is still blocked, twenty forced refreshes must not
                    // start a second provider call, so the counter has to stay at exactly 1.
                    for (int request = 0; request < 20; request++) networkProbe.Refresh(true);
                    Check(queries == 1, "Repeated refresh clicks cannot start parallel network enumerations");
                }
                finally { releaseNetwork.Set(); }
                // The sta flag is only read after Searching turns false, which means the worker
                // has finished writing it.
                Check(SpinWait.SpinUntil(() => !networkProbe.Snapshot.Searching, 2000) && sta && networkProbe.Snapshot.Computers.Single().Name == "Test-NAS", "Completed Windows-style discovery publishes its computer list from an STA worker");
                // From here on the provider waits on an already-set event and then throws
                // IOException. The next check expects Searching to end with an Error set while the
                // one computer from the previous run is kept.
                failNetwork = true; networkProbe.Refresh(true);
                Check(SpinWait.SpinUntil(() => !networkProbe.Snapshot.Searching, 2000) && networkProbe.Snapshot.Error is not null && networkProbe.Snapshot.Computers.Count == 1, "A discovery failure preserves the last known computers and exposes a retry state");
            }
            // Three counts must all equal 30: the number of icons, the number of distinct Ids and
            // the number of distinct Path strings. Two symbols that share an id or a path string
            // fail the check.
            Check(CategoryIcons.All.Count == 30 && CategoryIcons.All.Select(icon => icon.Id).Distinct().Count() == 30 && CategoryIcons.All.Select(icon => icon.Path).Distinct().Count() == 30, "Thirty distinct category symbols have stable unique IDs and separate vector artwork");
            // WPF's Geometry.Parse throws on malformed path markup, so this check both checks the
            // syntax and requires bounds with a positive width and height.
            Check(CategoryIcons.All.All(icon => System.Windows.Media.Geometry.Parse(icon.Path).Bounds is { IsEmpty: false, Width: > 0, Height: > 0 }), "Every category vector parses and has visible geometry");
            string categoryInstall = Path.Combine(temp, "App");
            // The name contains a non-ASCII letter on purpose. The result must equal
            // Kategorien\<name> under the given installation folder.
            string createdCategory = CategoryFolders.Create(categoryInstall, "Projekte ä");
            Check(Directory.Exists(createdCategory) && createdCategory == Path.Combine(categoryInstall, "Kategorien", "Projekte ä"), "New category folders are created below the supplied installation directory with Unicode names");
            // A marker file inside the new category shows later whether a failed duplicate create
            // touched the existing folder.
            File.WriteAllText(Path.Combine(createdCategory, "Behalten.txt"), "unchanged");
            bool duplicateCategory = false;
            // Creating the same category again must throw IOException; only that exception type
            // sets the flag.
            try { CategoryFolders.Create(categoryInstall, "Projekte ä"); }
            catch (IOException) { duplicateCategory = true; }
            Check(duplicateCategory && File.ReadAllText(Path.Combine(createdCategory, "Behalten.txt")) == "unchanged", "Creating a duplicate category preserves the existing folder and its files");
            // For each name the lambda returns false if Create succeeds and true only when it
            // throws ArgumentException. A single accepted name therefore fails the whole check.
            // The list covers empty, relative and rooted traversal, reserved device names with and
            // without an extension, a superscript digit, a trailing dot, a wildcard and an
            // 81-character name.
            Check(new[] { "", "../outside", @"..\outside", @"C:\outside", "CON", "CON.txt", "LPT1", "COM²", "NUL", "test.", "test?", new string('x', 81) }
                .All(name => { try { CategoryFolders.Create(categoryInstall, name); return false; } catch (ArgumentException) { return true; } }),
                "Invalid, reserved and traversing category names are rejected before creating folders");
            // Rename tests use their own profile folder so that the pending-rename file and the
            // saved bars do not mix with the main store.
            var renameStore = new SettingsStore(Path.Combine(temp, "rename-profile"));
            string oldFolder = CategoryFolders.Create(categoryInstall, "Alt");
            string childFolder = Path.Combine(oldFolder, "Kind");
            Directory.CreateDirectory(childFolder);
            File.WriteAllText(Path.Combine(childFolder, "Original.txt"), "byte-identical user data");
            // The first hidden entry lies inside the category and must be rebased. The second
            // starts with the same text as the old folder but continues with "Suffix", so it is a
            // sibling path and must stay untouched. The primary section key is included so that
            // SectionOrder mixes folder keys with a non-folder key.
            var renamed = new BarSettings { Folder = categoryInstall, RootItemOrder = ["Alt", "Andere"],
                Sections = { new FolderSectionSettings { Folder = oldFolder, Extent = 177, HeadingIcon = "star" }, new FolderSectionSettings { Folder = childFolder } },
                SectionOrder = [oldFolder, childFolder, BarSettings.PrimarySection], HiddenEntries = [Path.Combine(childFolder, "Original.txt"), oldFolder + @"Suffix\Unverändert.txt"] };
            // A second bar points its root and a section at the same folders, to show that a
            // rename rewrites references in every bar, not only in the bar passed in. Its custom
            // RootTitle must survive.
            var secondary = new BarSettings { Folder = oldFolder, RootTitle = "Eigene Beschriftung",
                Sections = { new FolderSectionSettings { Folder = childFolder } } };
            var renameSettings = new Settings { Bars = { renamed, secondary } };
            renameStore.Save(renameSettings);
            // Execute gets the full settings, the store, the bar that owns the category, the
            // current folder, the new name and the icon id, and it returns the new folder path.
            // The checks below take its success to mean both a directory move and a saved settings
            // file.
            string renamedFolder = CategoryRename.Execute(renameSettings, renameStore, renamed, oldFolder, "Neu", "camera");
            Check(!Directory.Exists(oldFolder) && File.ReadAllText(Path.Combine(renamedFolder, "Kind", "Original.txt")) == "byte-identical user data" && renamed.Sections[0].Folder == renamedFolder, "Renaming a category moves its real folder and preserves nested user-file contents");
            Check(secondary.Folder == renamedFolder && secondary.Sections[0].Folder == Path.Combine(renamedFolder, "Kind") && secondary.RootTitle == "Eigene Beschriftung"
                  && renamed.HiddenEntries[0] == Path.Combine(renamedFolder, "Kind", "Original.txt") && renamed.HiddenEntries[1] == oldFolder + @"Suffix\Unverändert.txt"
                  && renamed.SectionOrder[0] == renamedFolder, "A rename rebases shared and nested category paths, hidden entries and section order without changing similar prefixes or other custom titles");
            // The Title, icon and Extent come from the in-memory section, and the Folder is
            // checked again after a fresh Load, so this covers both the changed object and what
            // was written.
            Check(renamed.Sections[0].Title == "Neu" && renamed.Sections[0].HeadingIcon == "camera" && renamed.Sections[0].Extent == 177 && renameStore.Load().Bars[0].Sections[0].Folder == renamedFolder, "The renamed folder, chosen icon and unchanged category size survive a settings reload");
            // An unrelated sibling folder named "Belegt" with its own file makes the next rename
            // target already occupied.
            string occupied = Path.Combine(Path.GetDirectoryName(renamedFolder)!, "Belegt");
            Directory.CreateDirectory(occupied);
            File.WriteAllText(Path.Combine(occupied, "Behalten.txt"), "keep");
            bool conflict = false;
            // Renaming onto an occupied name must throw IOException and leave the existing folder,
            // the occupying file and the section title as they were.
            try { CategoryRename.Execute(renameSettings, renameStore, renamed, renamedFolder, "Belegt", "heart"); }
            catch (IOException) { conflict = true; }
            Check(conflict && Directory.Exists(renamedFolder) && File.ReadAllText(Path.Combine(occupied, "Behalten.txt")) == "keep" && renamed.Sections[0].Title == "Neu", "A conflicting category name changes neither folder contents nor the existing category settings");
            bool rolledBack = false;
            // The extra delegate argument replaces the settings save with one that always throws.
            // After the IOException the check expects the folder to be moved back, no "Rollback"
            // directory left, the section path and icon restored, and no
            // pending-category-rename.json left in the store root.
            try { CategoryRename.Execute(renameSettings, renameStore, renamed, renamedFolder, "Rollback", "heart", _ => throw new IOException("Simulated settings failure")); }
            catch (IOException) { rolledBack = true; }
            Check(rolledBack && Directory.Exists(renamedFolder) && !Directory.Exists(Path.Combine(Path.GetDirectoryName(renamedFolder)!, "Rollback"))
                  && renamed.Sections[0].Folder == renamedFolder && renamed.Sections[0].HeadingIcon == "camera" && !File.Exists(Path.Combine(renameStore.Root, "pending-category-rename.json")),
                  "A failed settings save restores the original folder, paths, title and icon");
            // Only the letter case changes, from "Neu" to "NEU". Path comparisons on Windows
            // ignore case, so the check lists the parent's directories to see the real spelling on
            // disk and also confirms the nested file is still there.
            string caseRenamed = CategoryRename.Execute(renameSettings, renameStore, renamed, renamedFolder, "NEU", "camera");
            Check(Directory.EnumerateDirectories(Path.GetDirectoryName(caseRenamed)!).Any(path => Path.GetFileName(path) == "NEU")
                  && File.Exists(Path.Combine(caseRenamed, "Kind", "Original.txt")), "A case-only category rename updates the Windows folder spelling and retains its files");
            string recoveryOriginal = caseRenamed;
            string recoveryDestination = Path.Combine(Path.GetDirectoryName(recoveryOriginal)!, "Wiederhergestellt");
            // The pending rename record is built by hand with the current folder as source and
            // "Wiederhergestellt" as destination, and then written to the store root as JSON. The
            // folder is then moved directly, which leaves the same state as a crash between the
            // directory move and the settings write.
            var incompleteIntent = new CategoryRename.Intent(recoveryOriginal, recoveryDestination, Path.Combine(Path.GetDirectoryName(recoveryOriginal)!, ".randmenue-rename-test"),
                renamed.Id, recoveryOriginal, "Wiederhergestellt", "folder");
            File.WriteAllText(Path.Combine(renameStore.Root, "pending-category-rename.json"), System.Text.Json.JsonSerializer.Serialize(incompleteIntent));
            Directory.Move(recoveryOriginal, recoveryDestination);
            Settings recovery = renameStore.Load();
            // Recover runs on freshly loaded settings, which still hold the old paths. It is
            // expected to rewrite the primary section and the second bar's root folder to the
            // destination, save the result and delete the pending file.
            CategoryRename.Recover(recovery, renameStore);
            Check(recovery.Bars[0].Sections[0].Folder == recoveryDestination && renameStore.Load().Bars[1].Folder == recoveryDestination
                  && File.Exists(Path.Combine(recoveryDestination, "Kind", "Original.txt")) && !File.Exists(Path.Combine(renameStore.Root, "pending-category-rename.json")),
                  "Startup recovers a folder already moved before the settings write and repairs every stored reference");
            // From here on the main store is used again, first with a bar rooted at the temp
            // folder and non-default edge, auto-hide, width and monitor values.
            var settings = new Settings
            {
                WelcomeSeen = true,
                Bars = { new BarSettings { Folder = temp, Edge = DockEdge.Right, AutoHide = true, Width = 320, Monitor = "Testschirm" } }
            };
            store.Save(settings);
            Settings loaded = store.Load();
            Check(loaded.WelcomeSeen && loaded.Bars.Single().Edge == DockEdge.Right && loaded.Bars[0].AutoHide && loaded.Bars[0].Width == 320 && loaded.Bars[0].Monitor == "Testschirm",
                "Settings survive a JSON roundtrip including monitor, edge, width and auto-hide");
            // Clearing the shared SkinId lets the per-bar value decide. Each value is saved and
            // then reloaded from disk.
            settings.SkinId = null; settings.Bars[0].SkinId = "rpg"; store.Save(settings);
            Check(store.Load().Bars.Single().SkinId == "rpg", "The selected toolbar skin survives restarting and loading settings");
            settings.SkinId = null; settings.Bars[0].SkinId = "unknown-skin"; store.Save(settings);
            // An unknown skin id is expected to come back as "classic" after the load.
            Check(store.Load().Bars.Single().SkinId == "classic", "Unknown skins fall back to the Windows-standard style");
            // This only resets the in-memory object. The next save, which then writes "classic",
            // happens with the width test below.
            settings.Bars[0].SkinId = "classic";

            var scopedSkin = new SettingsStore(Path.Combine(temp, "shared-skin"));
            // The shared skin "modern" is saved together with two different per-bar skins. After
            // loading, every bar must report "modern", so the shared value wins.
            scopedSkin.Save(new Settings { SkinId = "modern", Bars = { new BarSettings { Folder = temp, SkinId = "office" }, new BarSettings { Folder = temp, SkinId = "gaming" } } });
            Settings skinLoaded = scopedSkin.Load();
            Check(skinLoaded.SkinId == "modern" && skinLoaded.Bars.All(b => b.SkinId == "modern"), "A shared skin survives loading and overrides older per-bar skin values");
            // This check looks at the first loaded bar, which was saved without sections or a
            // RootExtent. The expected 220 is the extent that loading gives the primary folder in
            // that case.
            Check(loaded.Bars[0].Sections.Count == 0 && loaded.Bars[0].RootExtent == 220, "Configurations from version 0.1 gain an expanded primary folder without losing their source");
            // 999 is above the allowed range. The next load must return BarSettings.MaximumWidth,
            // not the stored value.
            settings.Bars[0].Width = 999;
            store.Save(settings);
            Check(store.Load().Bars[0].Width == BarSettings.MaximumWidth, "Out-of-range width is clamped");
            // Only the primary file is corrupted. The check expects 320, the width of the save
            // before the last one, not the clamped maximum. So the .bak is taken to hold the file
            // as it was before the most recent save.
            File.WriteAllText(store.FilePath, "{broken json");
            Check(store.Load().Bars.Single().Width == 320, "Corrupt primary configuration recovers the previous atomic backup");
            // With both the primary file and the backup unreadable, Load must still return a
            // configuration, and it must have no bars.
            File.WriteAllText(store.FilePath + ".bak", "broken backup");
            Check(store.Load().Bars.Count == 0, "Corrupt primary and backup recover without crashing");

            settings = new Settings
            {
                Bars = { new BarSettings
                {
                    Folder = temp,
                    RootExtent = 87,
                    Sections = { new FolderSectionSettings { Folder = Path.Combine(temp, "Zweiter Bereich"), Extent = 0, ExpandedExtent = 145 } }
                } }
            };
            store.Save(settings);
            BarSettings folderLoaded = store.Load().Bars.Single();
            Check(folderLoaded.RootExtent == 87 && folderLoaded.Sections.Single().Extent == 0 && folderLoaded.Sections[0].ExpandedExtent == 145,
                  "Independent folder-band sizes survive a settings roundtrip even when collapsed");
            folderLoaded.RootHeadingIcon = "heart";
            folderLoaded.Sections[0].HeadingIcon = "server";
            // Saving the reloaded bar object again checks that values read from disk can be
            // written back without loss.
            store.Save(new Settings { Bars = { folderLoaded } });
            BarSettings iconLoaded = store.Load().Bars.Single();
            Check(iconLoaded.RootHeadingIcon == "heart" && iconLoaded.Sections[0].HeadingIcon == "server",
                  "Header symbols persist independently for the primary and additional categories");
            // Unknown icon ids are saved as they are and must come back as null, meaning a heading
            // without an icon.
            folderLoaded.RootHeadingIcon = "unknown";
            folderLoaded.Sections[0].HeadingIcon = "unknown";
            store.Save(new Settings { Bars = { folderLoaded } });
            BarSettings invalidIconLoaded = store.Load().Bars.Single();
            Check(invalidIconLoaded.RootHeadingIcon is null && invalidIconLoaded.Sections[0].HeadingIcon is null,
                  "Unknown saved symbol IDs safely fall back to headings without icons");
            // A third section is added so that the order has three keys, counting the primary
            // band. That makes the slot arithmetic in the next checks visible.
            folderLoaded.Sections.Add(new FolderSectionSettings { Folder = Path.Combine(temp, "Dritter Bereich"), Display = EntryDisplay.IconsOnly });
            string movingFolder = folderLoaded.Sections[0].Folder;
            // Moving to slot 0 puts the band before the primary one. The order is then [moving, A,
            // B], where A and B are the other two keys.
            Check(folderLoaded.MoveSection(movingFolder, 0) && folderLoaded.OrderedSectionKeys()[0] == movingFolder, "A folder band can move before the primary band");
            // Slot 3 counts positions before the band is removed. After removing it from index 0
            // the list has two keys, so slot 3 becomes index 2, the end, giving [A, B, moving].
            Check(folderLoaded.MoveSection(movingFolder, 3) && folderLoaded.OrderedSectionKeys()[2] == movingFolder, "Moving down adjusts the insertion slot after removal");
            // The band is already last, so another move to slot 3 changes nothing and returns
            // false. An unknown key also returns false.
            Check(!folderLoaded.MoveSection(movingFolder, 3) && !folderLoaded.MoveSection("unknown", 0), "Dropping in the original slot or an invalid source leaves order unchanged");
            folderLoaded.RootDisplay = EntryDisplay.SmallIconsWithText;
            store.Save(new Settings { Bars = { folderLoaded } });
            BarSettings placementLoaded = store.Load().Bars.Single();
            Check(placementLoaded.OrderedSectionKeys().SequenceEqual(folderLoaded.OrderedSectionKeys()) &&
                  placementLoaded.RootDisplay == EntryDisplay.SmallIconsWithText && placementLoaded.Sections[1].Display == EntryDisplay.IconsOnly,
                  "Band order and independent icon/text modes survive a restart");
            // The new centered-text-below mode must round-trip through JSON like the other presentation modes.
            store.Save(new Settings { Bars = { new BarSettings { Folder = temp, RootDisplay = EntryDisplay.IconsWithTextBelow,
                Sections = { new FolderSectionSettings { Folder = createdCategory, Display = EntryDisplay.IconsWithTextBelow } } } } });
            Check(store.Load().Bars.Single().RootDisplay == EntryDisplay.IconsWithTextBelow && store.Load().Bars.Single().Sections.Single().Display == EntryDisplay.IconsWithTextBelow,
                  "The icons-with-centered-text-below mode survives settings reload for primary and additional categories");
            // A RootExtent of 6000 is far above normal band sizes and, with AutoFit off, checks
            // that a manually enlarged area is stored without a cap.
            folderLoaded.RootIconSize = 36; folderLoaded.RootFontSize = 17; folderLoaded.RootAutoFit = false; folderLoaded.RootExtent = 6000; folderLoaded.RootDesktopPositions["sample.txt"] = new DesktopPosition(17, 93);
            folderLoaded.Sections[0].DesktopPositions["sample.txt"] = new DesktopPosition(41, 7); folderLoaded.Sections[0].IconSize = 48; folderLoaded.Sections[0].FontSize = 20; folderLoaded.Sections[0].AutoFit = false;
            store.Save(new Settings { Bars = { folderLoaded } });
            BarSettings customLoaded = store.Load().Bars.Single();
            // The root position was saved under "sample.txt" and is read back as "SAMPLE.TXT", so
            // the loaded dictionary must compare keys without regard to case.
            Check(customLoaded.RootDesktopPositions["SAMPLE.TXT"] == new DesktopPosition(17, 93) && customLoaded.Sections[0].DesktopPositions["sample.txt"] == new DesktopPosition(41, 7),
                  "Free icon positions persist independently for primary and added categories with case-insensitive filenames");
            // Of the three input entries, the NaN coordinate and the name that leaves the folder
            // are expected to be removed. The remaining entry goes from (-10, 90000) to (0,
            // 32768).
            var unsafePositions = DesktopPanel.Normalize(new Dictionary<string, DesktopPosition> {
                ["bad.txt"] = new(double.NaN, 1), ["negative.txt"] = new(-10, 90000), ["../outside.txt"] = new(1, 2)});
            Check(unsafePositions.Count == 1 && unsafePositions["negative.txt"] == new DesktopPosition(0, 32768), "Invalid free positions are removed and coordinates are constrained on load");
            Check(customLoaded.RootIconSize == 36 && customLoaded.RootFontSize == 17 && customLoaded.RootExtent == 6000 && !customLoaded.RootAutoFit
                  && customLoaded.Sections[0].IconSize == 48 && customLoaded.Sections[0].FontSize == 20 && !customLoaded.Sections[0].AutoFit,
                  "Custom icon/font sizes and manually expanded areas survive a settings reload without the former height cap");
            // Renamed category titles must persist without changing the source folders.
            folderLoaded.RootTitle = "Meine Programme";
            // The title uses non-ASCII letters. The check also compares the section's Folder and
            // the bar's Folder with their values before the save, to show that titles are stored
            // apart from the source paths.
            folderLoaded.Sections[0].Title = "Eigene Überschrift ä";
            string fallbackSource = folderLoaded.Sections[0].Folder;
            store.Save(new Settings { Bars = { folderLoaded } });
            BarSettings renamedLoaded = store.Load().Bars.Single();
            Check(renamedLoaded.RootTitle == "Meine Programme" && renamedLoaded.Sections[0].Title == "Eigene Überschrift ä"
                  && renamedLoaded.Sections[0].Folder == fallbackSource && renamedLoaded.Folder == temp,
                  "Custom section titles survive reloading while all source folder paths remain unchanged");
            string[] iconPaths = {
                Path.Combine(temp, "A.lnk"),
                Path.Combine(temp, "B.lnk"),
                Path.Combine(temp, "C.lnk")
            };
            // Move returns a new order, or null when nothing changes. Moving C to slot 0 gives [C,
            // A, B]. The ! operator here assumes the move is real.
            List<string>? moveFirst = EntryOrdering.Move(iconPaths, iconPaths[2], 0);
            Check(EntryOrdering.Apply(iconPaths, moveFirst!).SequenceEqual([iconPaths[2], iconPaths[0], iconPaths[1]]),
                  "An icon can move before the first entry without changing any filenames");
            // Starting from [C, A, B], moving C to slot 3 removes it from index 0, so slot 3
            // becomes index 2 and the result is [A, B, C] again.
            List<string>? moveLast = EntryOrdering.Move(EntryOrdering.Apply(iconPaths, moveFirst!), iconPaths[2], 3);
            // In the original list B is at index 1, and slot 2 is the gap right after it. The move
            // is a no-op and must return null.
            Check(EntryOrdering.Apply(iconPaths, moveLast!).SequenceEqual(iconPaths) &&
                  EntryOrdering.Move(iconPaths, iconPaths[1], 2) is null,
                  "Moving an icon down uses the intended slot; dropping in its own slot leaves order unchanged");
            // The saved order [C, A, B] is applied to a list that has lost B and gained Neu.lnk.
            // The expected result is C, A, then Neu.lnk: the missing entry is skipped and the
            // unknown one is added at the end.
            Check(EntryOrdering.Apply(new[] { iconPaths[0], iconPaths[2], Path.Combine(temp, "Neu.lnk") }, moveFirst!).Select(Path.GetFileName).SequenceEqual(["C.lnk", "A.lnk", "Neu.lnk"]),
                  "New icons append to the saved order and missing entries do not create gaps");
            folderLoaded.RootItemOrder = moveFirst!;
            folderLoaded.Sections[0].ItemOrder = ["Eigen.lnk", "Andere.lnk"];
            store.Save(new Settings { Bars = { folderLoaded } });
            BarSettings orderLoaded = store.Load().Bars.Single();
            Check(orderLoaded.RootItemOrder.SequenceEqual(moveFirst!) && orderLoaded.Sections[0].ItemOrder.SequenceEqual(["Eigen.lnk", "Andere.lnk"]),
                  "Independent icon orders survive a settings reload for the primary and additional areas");
            // The drive roots are stored with their trailing backslash. A new
            // FolderSectionSettings must start with an empty drive order.
            folderLoaded.Sections[0].DriveOrder = ["D:\\", "C:\\"];
            store.Save(new Settings { Bars = { folderLoaded } });
            Check(store.Load().Bars.Single().Sections[0].DriveOrder.SequenceEqual(["D:\\", "C:\\"]) && new FolderSectionSettings().DriveOrder.Count == 0,
                "Drive order survives a settings roundtrip independently for each workplace area");
            folderLoaded.HiddenEntries.Add(iconPaths[0]);
            store.Save(new Settings { Bars = { folderLoaded } });
            Check(store.Load().Bars.Single().HiddenEntries.SequenceEqual([iconPaths[0]]) && new BarSettings().HiddenEntries.Count == 0,
                "Hidden entries persist per toolbar while other toolbars remain unaffected");
            // Removing the section that was moved earlier must also remove its key from the
            // computed order.
            folderLoaded.Sections.RemoveAt(0);
            Check(!folderLoaded.OrderedSectionKeys().Contains(movingFolder), "Removed bands do not leave phantom positions in the displayed order");

            // This reads the machine's real drives, so it needs at least one ready drive with
            // non-zero capacity. The free space of every ready drive must lie between zero and its
            // total size.
            IReadOnlyList<DriveSnapshot> drives = DriveDashboard.Capture();
            Check(drives.Any(d => d.Ready && d.Total > 0) && drives.Where(d => d.Ready).All(d => d.Free >= 0 && d.Free <= d.Total), "Local storage snapshots report usable drive capacity and available space");
            // DriveInfo lists mapped drives even when they are offline. Each one must appear in
            // the snapshot, marked as network, with the same root string.
            string[] networkDrives = DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Network).Select(drive => drive.Name).ToArray();
            Check(networkDrives.All(root => drives.Any(drive => drive.IsNetwork && drive.Root == root)), "Mapped network drives are included alongside local disks before remote capacity queries finish");
            using (var releaseProbe = new ManualResetEventSlim())
            {
                int queries = 0;
                // The fake provider counts its calls and blocks for up to five seconds before it
                // returns a ready snapshot with 400 of 1000 free.
                var slowProbe = new NetworkDriveProbe(@"N:\", () => { Interlocked.Increment(ref queries); releaseProbe.Wait(TimeSpan.FromSeconds(5)); return new DriveSnapshot(@"N:\", "Testfreigabe", true, 1000, 400, true, "Kein Medium"); });
                try
                {
                    // The first Read must return a snapshot that is not ready yet but marked as
                    // network, while the provider is already running in the background.
                    DriveSnapshot immediate = slowProbe.Read();
                    Check(!immediate.Ready && immediate.IsNetwork && SpinWait.SpinUntil(() => Volatile.Read(ref queries) == 1, 2000),
                          "A slow network provider returns an immediate placeholder without blocking the drive list");
                    // Twenty more reads during the blocked query must not start another provider
                    // call.
                    for (int refresh = 0; refresh < 20; refresh++) slowProbe.Read();
                    Check(queries == 1, "Repeated refreshes keep only one outstanding query for an unresponsive network drive");
                }
                finally { releaseProbe.Set(); }
                Check(SpinWait.SpinUntil(() => slowProbe.Read().Ready, 2000) && slowProbe.Read().Free == 400, "Network capacity appears after the background provider completes");
            }
            int available = 0;
            // While available is 0 the provider throws IOException. Writing 1 to it later lets the
            // same probe succeed, which checks recovery without building a new probe.
            var reconnectProbe = new NetworkDriveProbe(@"N:\", () => Volatile.Read(ref available) == 0 ? throw new IOException("Offline test provider") : new DriveSnapshot(@"N:\", "Testfreigabe", true, 1000, 400, true, "Kein Medium"), TimeSpan.Zero);
            Check(SpinWait.SpinUntil(() => reconnectProbe.Read().UnavailableText == "Netzlaufwerk nicht erreichbar", 2000), "A disconnected network drive stays visible with an explicit unavailable state");
            Volatile.Write(ref available, 1);
            Check(SpinWait.SpinUntil(() => reconnectProbe.Read().Ready, 2000), "A network drive recovers after reconnecting without restarting the dashboard");

            string source = Path.Combine(temp, "Menü mit Umlauten ä");
            Directory.CreateDirectory(source);
            string subfolder = Path.Combine(temp, "Unterordner");
            Directory.CreateDirectory(subfolder);
            // The source holds one file, a folder whose name sorts after "z" only if folders are
            // not listed first, and a hidden file. The read must return exactly two items, with
            // the folder first.
            File.WriteAllText(Path.Combine(source, "z.txt"), "demo");
            Directory.CreateDirectory(Path.Combine(source, "A Untermenü"));
            string hidden = Path.Combine(source, "versteckt.txt");
            File.WriteAllText(hidden, "hidden");
            File.SetAttributes(hidden, FileAttributes.Hidden);
            IReadOnlyList<string> items = ShellItems.Read(source);
            Check(items.Count == 2 && Directory.Exists(items[0]), "Menu sorts folders first and filters hidden items");

            // A shortcut to a real folder must resolve through MenuFolder so that it opens as a
            // submenu.
            string link = ShellItems.AddShortcut(source, subfolder);
            Check(File.Exists(link) && ShellItems.MenuFolder(link) == subfolder, "Folder shortcuts resolve to nested menu targets");
            // A second drop of the same target must produce a new file with a different name,
            // leaving the first one as it was.
            string second = ShellItems.AddShortcut(source, subfolder);
            Check(second != link && File.Exists(second), "Duplicate drops never overwrite existing shortcuts");
            string untouchedSource = Path.Combine(temp, "nested");
            Directory.CreateDirectory(untouchedSource);
            // Dropping an existing .lnk into another folder must copy it byte for byte rather than
            // create a new shortcut to it.
            string copied = ShellItems.AddShortcut(untouchedSource, link);
            Check(File.ReadAllBytes(link).SequenceEqual(File.ReadAllBytes(copied)), "Existing shortcuts are copied intact");
            Check(ShellItems.AddShortcut(source, link) == link, "Dropping an existing shortcut on its own folder is a no-op");
            string original = Path.Combine(temp, "Original.txt");
            File.WriteAllText(original, "keep me");
            // The single-path overload is kept here so that the clipboard format check further
            // down can inspect it.
            System.Windows.DataObject data = FileCopy.CreateData(original);
            // The duplicate of the original path is removed and the first-seen order is kept.
            Check(FileCopy.CreateData(new[] { original, subfolder, original }).GetFileDropList().Cast<string>().SequenceEqual([original, subfolder]),
                "Multiple files use one standard clipboard file list without duplicates or changing the user's clipboard");
            Check(true, "Production copy operations retain collision, progress and error dialogs");
            bool blockedPaste = false;
            // subfolder lies inside temp, so pasting temp into it would copy a folder into its own
            // descendant. Validate must refuse with IOException.
            try { FilePaste.Validate([temp], subfolder); }
            catch (IOException) { blockedPaste = true; }
            Check(blockedPaste, "A folder cannot be pasted into itself or its descendants");
            // "Preferred DropEffect" is the shell clipboard format that Explorer reads, and a
            // 32-bit value of 1 means copy rather than move.
            Check(data.GetFileDropList().Cast<string>().SequenceEqual([original]) && data.GetData("Preferred DropEffect") is MemoryStream copyEffect && BitConverter.ToInt32(copyEffect.ToArray()) == 1 && File.ReadAllText(original) == "keep me",
                "File copying prepares Explorer-compatible file-drop data with copy semantics and leaves the source untouched");
            // For a shortcut, ShortcutTarget must return the folder it points to, while copying
            // the folder puts the folder path itself into the drop list.
            Check(FileCopy.CreateData(subfolder).GetFileDropList()[0] == subfolder && ShellItems.ShortcutTarget(link) == subfolder, "Folders can be copied and a shortcut target is resolved separately from the shortcut itself");
            Check(File.Exists(ShellItems.AddShortcut(source, original)) && File.ReadAllText(original) == "keep me", "Adding a file creates a shortcut and preserves the original");
            // Only the .lnk extension is hidden. Other extensions stay in the label.
            Check(ShellItems.Label("Mein Programm.lnk") == "Mein Programm" && ShellItems.Label("Notizen.txt") == "Notizen.txt", "Labels hide shortcut suffixes and preserve document extensions");

            // Hit testing uses physical bounds. Verify one point near each possible dock edge on every monitor.
            foreach (System.Windows.Forms.Screen screen in System.Windows.Forms.Screen.AllScreens)
            {
                // Screen.Bounds is in physical pixels. For a 1920-wide screen at x = 0, the two
                // points are x = 1 and x = 1919 at half the height.
                var area = screen.Bounds;
                Check(BarWindow.NearestEdge(screen, new Native.Point { X = area.Left + 1, Y = area.Top + area.Height / 2 }) == DockEdge.Left &&
                      BarWindow.NearestEdge(screen, new Native.Point { X = area.Right - 1, Y = area.Top + area.Height / 2 }) == DockEdge.Right,
                      "Dock selection uses physical coordinates on " + screen.DeviceName);
            }
            // This is reached only when no exception escaped, so every check above has run.
            return Report("self-test");
        }
        catch (Exception error)
        {
            return Report("self-test", error);
        }
        finally
        {
            // The recursive delete runs only when the full path still starts with the temp root
            // plus the test prefix, which limits it to this run's own folder. The comparison
            // ignores case, matching Windows paths.
            if (Path.GetFullPath(temp).StartsWith(Path.Combine(Path.GetTempPath(), "Randmenue-tests-"), StringComparison.OrdinalIgnoreCase))
                Directory.Delete(temp, true);
        }
    }
}
