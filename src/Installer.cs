/*
 * Installs, recovers and verifies a game client folder by swapping a fully checked staging folder
 * into place while holding a per-folder lock file. InstallAsync downloads the archive into a
 * marked work folder beside the root and checks its size and SHA-256. It then extracts and hashes
 * every manifest file into a payload folder, writes a journal, moves the old root to a backup
 * sibling and moves the payload into the root. A failure after the journal is written is rolled
 * back in the catch block. If that rollback fails, or the process dies, the journal stays, and
 * RecoverInternal finishes or undoes the swap; Recover, InstallAsync and VerifyAsync each run it
 * first under the lock. VerifyAsync rehashes the files listed in the installed marker.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace OriginsLauncher.Core;

public sealed class Installer
{
    /// <summary>
    /// Injectable check of whether the game is running from the given root; install and verify
    /// refuse to continue while it returns true.
    /// </summary>
    public Func<string,bool> GameRunning{get;init;}=GameLaunch.IsRunning;
    /// <summary>
    /// Called after each directory move of the commit with the phase just reached; an exception
    /// thrown from it is caught like any other failure and triggers the rollback.
    /// </summary>
    public Action<CommitPhase>? CommitProbe{get;init;}
    /// <summary>
    /// Passed to ClientPreferences.Preserve when an earlier installation is being replaced; may be
    /// null.
    /// </summary>
    public string? SettingsDirectory{get;init;}
    /// <summary>
    /// Serializes to a uniquely named temp file beside the target, flushes it to disk, then renames
    /// it over the target, so readers see the whole old file or the whole new one. CreateNew makes
    /// a name clash throw instead of sharing a file.
    /// </summary>
    public static void WriteJson(string path,object data){PathGuard.NoReparse(path);var tmp=path+"."+Guid.NewGuid().ToString("N")+".tmp";using(var f=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){JsonSerializer.Serialize(f,data,Origins.Json);f.Flush(true);}File.Move(tmp,path,true);}
    /// <summary>
    /// Builds a hidden name next to the root, e.g. root D:\Games\Client with suffix lock gives
    /// D:\Games\.Client.origins-lock; the lock, journal, work and backup paths all come from here.
    /// </summary>
    static string Sibling(string root,string suffix)=>Path.Combine(Path.GetDirectoryName(root)!,"."+Path.GetFileName(root)+".origins-"+suffix);
    /// <summary>
    /// Callers hold the returned stream in a using for the whole operation, so with FileShare.None
    /// a second launcher on the same root gets an IOException, turned into a LauncherException. The
    /// parent is created first because the lock file lives beside the root.
    /// </summary>
    static FileStream Lease(string root){Directory.CreateDirectory(Path.GetDirectoryName(root)!);var file=Sibling(root,"lock");PathGuard.NoReparse(file);try{return new FileStream(file,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);}catch(IOException){throw new LauncherException("Эта папка уже обрабатывается другим лаунчером. Дождись завершения.");}}
    /// <summary>
    /// Deletes a work folder only when its marker file holds this project's id, so folders the
    /// installer did not create are left alone; every nested entry is checked with
    /// PathGuard.NoReparse before the recursive delete.
    /// </summary>
    static void CleanupWork(string work){PathGuard.NoReparse(work);var marker=Path.Combine(work,".origins-work");PathGuard.NoReparse(marker);if(!Directory.Exists(work)||!File.Exists(marker)||File.ReadAllText(marker)!=Origins.ProjectId)return;var stack=new Stack<string>();stack.Push(work);while(stack.Count>0)foreach(var item in Directory.EnumerateFileSystemEntries(stack.Pop()))
    {
        PathGuard.NoReparse(item);
        if(Directory.Exists(item))stack.Push(item);
    }Directory.Delete(work,true);}
    /// <summary>
    /// Best-effort: IO and access errors are swallowed so a leftover work folder never replaces the
    /// real result or exception.
    /// </summary>
    static void TryCleanup(string work){try{CleanupWork(work);}catch(IOException){}catch(UnauthorizedAccessException){}}
    static void DeleteJournal(string root){var journal=Sibling(root,"transaction.json");PathGuard.NoReparse(journal);File.Delete(journal);}
    /// <summary>
    /// Returns null when no journal exists, otherwise a user message. A root carrying the new id
    /// means success; a root carrying the old id means nothing moved; a missing root restores the
    /// backup after checking its marker; no backup fails only if an old folder existed.
    /// </summary>
    static string? RecoverInternal(string root)
    {
        var journalPath=Sibling(root,"transaction.json");PathGuard.NoReparse(journalPath);if(!File.Exists(journalPath))return null;
        // A journal over 8192 bytes is treated as corrupt and recovery stops before reading it.
        if(new FileInfo(journalPath).Length>8192)throw new LauncherException("Журнал установки повреждён. Автоматический откат остановлен.");
        var journal=JsonSerializer.Deserialize<InstallJournal>(File.ReadAllText(journalPath),Origins.Json);
        // The journal must belong to this project and this exact root (case-insensitive) and carry
        // a 32-digit hex id, since that id is spliced into the work and backup paths.
        if(journal is null||journal.ProjectId!=Origins.ProjectId||!journal.Root.Equals(root,StringComparison.OrdinalIgnoreCase)||!Guid.TryParseExact(journal.Id,"N",out _))throw new LauncherException("Журнал установки не принадлежит выбранной папке.");
        string work=Sibling(root,"work-"+journal.Id),backup=Sibling(root,"backup-"+journal.Id);
        PathGuard.NoReparse(work);PathGuard.NoReparse(backup);
        var current=PathGuard.ReadInstalled(root);
        // The swap completed before the crash, so only the journal and work folder go; the backup
        // is kept.
        if(current?.InstallationId==journal.Id){DeleteJournal(root);TryCleanup(work);return "Предыдущая установка успешно завершена. Резервная копия сохранена.";}
        // A root that is neither the new nor the recorded old installation was changed by
        // something else, so nothing is touched.
        if(Directory.Exists(root)){if(current?.InstallationId!=journal.OldInstallationId||!journal.OldHadDirectory)throw new LauncherException("Папка изменилась после сбоя. Автоматический откат остановлен; резервная копия сохранена.");}
        else if(Directory.Exists(backup)){var old=PathGuard.ReadInstalled(backup);if(!journal.OldHadDirectory||old?.InstallationId!=journal.OldInstallationId)throw new LauncherException("Резервная копия не совпадает с журналом.");Directory.Move(backup,root);}
        else if(journal.OldHadDirectory)throw new LauncherException("Не найдена резервная копия. Не изменяй папки установки; обратись в поддержку.");
        // Reached when the old root never moved, the backup was moved back, or neither an old nor
        // a new folder existed.
        DeleteJournal(root);TryCleanup(work);return "Незавершённая установка отменена; прежний клиент восстановлен.";
    }
    /// <summary>
    /// Normalizes the chosen root and resolves any pending journal while holding the folder lock.
    /// </summary>
    public string? Recover(string selectedRoot){var root=PathGuard.Root(selectedRoot,160);using var lease=Lease(root);return RecoverInternal(root);}
    public async Task<InstallResult> InstallAsync(string selectedRoot,ClientManifest manifest,IArtifactSource source,IProgress<TransferProgress>? progress,CancellationToken token)
    {
        manifest.Validate();
        var root=PathGuard.Root(selectedRoot,160);
        // Checks every final path length before downloading, e.g. a 200-character root plus a
        // 50-character file path gives 251 > 245 and is rejected.
        if(manifest.Files.Any(x=>root.Length+1+x.Path.Length>245))throw new LauncherException("Для старого игрового клиента нужен более короткий путь. Выбери папку ближе к корню диска.");
        // The lock is taken before recovery so no other launcher touches the root while an earlier
        // swap is finished or undone.
        using var lease=Lease(root);RecoverInternal(root);
        // Snapshot of the old installation id and whether the root existed, compared again just
        // before the swap and recorded in the journal.
        var previous=PathGuard.ReadInstalled(root);
        bool hadDirectory=Directory.Exists(root);
        if(GameRunning(root))throw new LauncherException("Сначала закрой игру, затем повтори установку или обновление.");
        // Room for the archive, the extracted files and a 256 MiB margin; e.g. a 768 MiB archive
        // with 1 GiB of files needs 2 GiB. Checked arithmetic throws OverflowException instead of
        // wrapping.
        long need=checked(manifest.Size+manifest.Files.Sum(x=>x.Size)+268_435_456);
        var free=new DriveInfo(Path.GetPathRoot(root)!);
        if(free.AvailableFreeSpace<need)throw new LauncherException($"Для подготовки клиента нужно свободно не менее {need/1_073_741_824.0:F1} ГБ. Прежний клиент также сохраняется.");
        // The fresh id names this attempt's work and backup folders and becomes the new
        // installation id in the marker and journal.
        var id=Guid.NewGuid().ToString("N");
        var work=Sibling(root,"work-"+id);
        var backup=Sibling(root,"backup-"+id);
        var stage=Path.Combine(work,"payload");var archive=Path.Combine(work,"download.zip");
        if(Directory.Exists(work)||Directory.Exists(backup))throw new LauncherException("Конфликт временной папки. Повтори установку.");
        // The marker lets CleanupWork recognize this folder as one the installer created.
        Directory.CreateDirectory(work);File.WriteAllText(Path.Combine(work,".origins-work"),Origins.ProjectId);
        // These flags record how far the commit got, so the catch block undoes exactly the moves
        // that happened and finally decides whether the work folder may go.
        bool journalWritten=false;bool oldMoved=false,newMoved=false,completed=false;
        try
        {
            token.ThrowIfCancellationRequested();
            await source.DownloadAsync(manifest,archive,progress,token);
            if(new FileInfo(archive).Length!=manifest.Size)throw new LauncherException("Размер архива не совпадает с манифестом.");
            progress?.Report(new TransferProgress("Проверка архива",42,"Вычисляем SHA-256 загруженного архива",true));
            if(!FileHashes.Equal(await FileHashes.Sha256Async(archive,token),manifest.Sha256))throw new LauncherException("SHA-256 архива не совпал. Установка остановлена, текущий клиент не изменён.");
            Directory.CreateDirectory(stage);
            await ExtractAsync(archive,stage,manifest,progress,token);
            var installed=new InstalledClient(Origins.ProjectId,id,manifest.Version,manifest.Sha256,DateTimeOffset.UtcNow,manifest.Files);
            // The marker is written into the payload before the swap, so the root carries the new
            // id the moment it is moved in; recovery relies on that id.
            WriteJson(Path.Combine(stage,Origins.Marker),installed);
            token.ThrowIfCancellationRequested();
            // Rechecks that nothing replaced or removed the root during the download, because the
            // journal records the earlier snapshot.
            if(PathGuard.ReadInstalled(root)?.InstallationId!=previous?.InstallationId||Directory.Exists(root)!=hadDirectory)throw new LauncherException("Выбранная папка изменилась во время загрузки. Клиент не заменён.");
            if(GameRunning(root))throw new LauncherException("Игра запущена. Закрой её и повтори обновление.");
            if(previous is not null)ClientPreferences.Preserve(root,stage,SettingsDirectory,previous.InstallationId);
            progress?.Report(new TransferProgress("Завершение установки",98,"Сохраняем резервную копию и переключаем клиент",false));
            // The journal is written before any move, so from here on a crash leaves enough on
            // disk for RecoverInternal to finish or reverse the swap.
            WriteJson(Sibling(root,"transaction.json"),new InstallJournal(Origins.ProjectId,root,id,hadDirectory,previous?.InstallationId));
            journalWritten=true;
            // The old root moves to the backup first, freeing the root name for the payload.
            if(hadDirectory){Directory.Move(root,backup);oldMoved=true;}
            CommitProbe?.Invoke(CommitPhase.OldMoved);
            Directory.Move(stage,root);newMoved=true;
            CommitProbe?.Invoke(CommitPhase.NewMoved);
            // Deleting the journal marks the commit done; the backup path is returned to the
            // caller.
            DeleteJournal(root);journalWritten=false;completed=true;
            progress?.Report(new TransferProgress("Клиент готов",100,$"Версия {manifest.Version} · проверено файлов: {manifest.Files.Count}",false));
            return new InstallResult(installed,oldMoved?backup:null);
        }
        catch
        {
            // Without a journal nothing in the root has moved, so the original exception is simply
            // rethrown.
            if(journalWritten)
            {
                try
                {
                    if(newMoved)
                    {
                        // The new client is moved back out only if the root still carries its id,
                        // so a folder placed there by something else is not moved away.
                        if(PathGuard.ReadInstalled(root)?.InstallationId!=id)throw new IOException("New installation changed during rollback");
                        Directory.Move(root,stage);
                    }
                    if(oldMoved){PathGuard.NoReparse(backup);Directory.Move(backup,root);}
                    DeleteJournal(root);journalWritten=false;
                }
                catch(Exception error) when(error is IOException or UnauthorizedAccessException or LauncherException)
                {
                    // The journal stays on disk so the next Recover, install or verify can restore
                    // the backup.
                    throw new LauncherException("Не удалось завершить автоматический откат. Резервная копия сохранена в "+backup+". Повтори запуск лаунчера для восстановления.");
                }
            }
            // The original exception propagates, and the work folder is deleted unless a journal
            // remains for recovery.
            throw;
        }
        finally{if(!journalWritten||completed)TryCleanup(work);}
    }
    /// <summary>
    /// A first pass validates the whole archive against the manifest before anything is written; a
    /// second pass streams each file into the stage while hashing it. Progress runs from 45 to 96
    /// percent, e.g. half the bytes written gives 45+25.5=70.5.
    /// </summary>
    static async Task ExtractAsync(string archive,string stage,ClientManifest manifest,IProgress<TransferProgress>? progress,CancellationToken token)
    {
        using var zip=ZipFile.OpenRead(archive);
        // Both lookups ignore case, so two entries differing only in case count as duplicates.
        var expected=manifest.Files.ToDictionary(x=>x.Path,StringComparer.OrdinalIgnoreCase);var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Entries may exceed the manifest file count only by a fixed allowance, which leaves room
        // for directory entries.
        if(zip.Entries.Count>manifest.Files.Count+100_000)throw new LauncherException("Слишком много записей в архиве.");
        foreach(var entry in zip.Entries)
        {
            token.ThrowIfCancellationRequested();
            bool directory=entry.FullName.EndsWith('/');
            var name=PathGuard.RelativeFile(directory?entry.FullName[..^1]:entry.FullName);
            // Rejects entries whose external attributes mark them as links: the Windows
            // reparse-point bit, or the Unix symlink file type in the high 16 bits.
            if((entry.ExternalAttributes&0x400)!=0||((entry.ExternalAttributes>>16)&0xF000)==0xA000)throw new LauncherException("Ссылки в архиве клиента запрещены.");
            // A directory entry is allowed only as a prefix of some manifest file path.
            if(directory){if(!expected.Keys.Any(x=>x.StartsWith(name+"/",StringComparison.OrdinalIgnoreCase)))throw new LauncherException("Неизвестный каталог в архиве.");continue;}
            // Each file must be new to this pass, listed in the manifest and declared with the
            // manifest size; a duplicate, extra or resized entry fails.
            if(!seen.Add(name)||!expected.TryGetValue(name,out var file)||file.Size!=entry.Length)throw new LauncherException("Состав архива не совпадает с манифестом: "+name);
        }
        // Together with the uniqueness check, this proves the archive holds exactly the manifest's
        // files.
        if(seen.Count!=expected.Count)throw new LauncherException("Архив содержит не все файлы из манифеста.");
        long total=manifest.Files.Sum(x=>x.Size),written=0;int count=0;
        var clock=Stopwatch.StartNew();TimeSpan last=TimeSpan.Zero;var buffer=new byte[128*1024];
        foreach(var entry in zip.Entries)
        {
            if(entry.FullName.EndsWith('/'))continue;
            token.ThrowIfCancellationRequested();
            // The CreateNew mode below makes an already existing target an error rather than an
            // overwrite.
            var file=expected[entry.FullName];var target=PathGuard.Child(stage,file.Path);Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await using var input=entry.Open();await using var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None,128*1024,true);
            using var hash=IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long bytes=0;
            while(true)
            {
                int read=await input.ReadAsync(buffer,token);if(read==0)break;
                // Stops as soon as the stream yields more than the manifest size, whatever the
                // entry header declared.
                bytes+=read;if(bytes>file.Size)throw new LauncherException("Распакованный файл превысил разрешённый размер.");
                hash.AppendData(buffer,0,read);await output.WriteAsync(buffer.AsMemory(0,read),token);written+=read;
                // Progress is reported at most once per 100 ms.
                if(clock.Elapsed-last>TimeSpan.FromMilliseconds(100)){last=clock.Elapsed;progress?.Report(new TransferProgress("Распаковка и проверка",45+51.0*written/Math.Max(total,1),$"{count+1} / {expected.Count} · {file.Path}",true));}
            }
            // A short stream or a wrong hash fails the install; the partial file stays in the
            // stage and is discarded with the work folder.
            if(bytes!=file.Size||!FileHashes.Equal(Convert.ToHexString(hash.GetHashAndReset()),file.Sha256))throw new LauncherException("Не совпал SHA-256 файла: "+file.Path);
            await output.FlushAsync(token);count++;
        }
    }

    /// <summary>
    /// Rehashes every file listed in the installed marker and sorts mismatches into damaged and
    /// customized lists; nothing is repaired here.
    /// </summary>
    public async Task<VerificationResult> VerifyAsync(string selectedRoot,IProgress<TransferProgress>? progress,CancellationToken token)
    {
        // Uses the same lock and recovery as install, so verification never sees a half-swapped
        // root.
        var root=PathGuard.Root(selectedRoot,160);using var lease=Lease(root);RecoverInternal(root);
        var installed=PathGuard.ReadInstalled(root)?? throw new LauncherException("Клиент ещё не установлен.");
        if(GameRunning(root))throw new LauncherException("Проверка доступна после закрытия игры.");
        var damaged=new List<string>();var customized=new List<string>();
        int count=0;var clock=Stopwatch.StartNew();TimeSpan last=TimeSpan.Zero;
        foreach(var file in installed.Files)
        {
            token.ThrowIfCancellationRequested();
            var path=PathGuard.Child(root,file.Path);
            if(!File.Exists(path))damaged.Add(file.Path);
            else
            {
                var info=new FileInfo(path);
                string hash=await FileHashes.Sha256Async(path,token);
                if(info.Length!=file.Size||!FileHashes.Equal(hash,file.Sha256))
                {
                    // A mismatched file counts as a customization only if
                    // ClientPreferences.IsMutable accepts its path and it is at most 4 MiB; other
                    // mismatches and every missing file are damaged.
                    if(ClientPreferences.IsMutable(file.Path)&&info.Length<=4_194_304)customized.Add(file.Path);
                    else damaged.Add(file.Path);
                }
            }
            // Percent is files done over files listed, e.g. 150 of 600 gives 25.
            count++;if(clock.Elapsed-last>TimeSpan.FromMilliseconds(100)){last=clock.Elapsed;progress?.Report(new TransferProgress("Проверка файлов",100.0*count/installed.Files.Count,count+" / "+installed.Files.Count+" · "+file.Path,true));}
        }
        progress?.Report(new TransferProgress(damaged.Count==0?"Проверка завершена":"Нужно восстановление",100,damaged.Count==0?$"Проверено SHA-256: {count} · пользовательских настроек: {customized.Count}":$"Не прошли проверку: {damaged.Count}",true));
        return new VerificationResult(count,damaged,customized);
    }
}
