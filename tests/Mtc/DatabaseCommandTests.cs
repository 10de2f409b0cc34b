/*
 * Exercises the backup, restore, setpassword and resetdb commands through MtcHost. Each test
 * starts from a fresh temporary settings folder and seeds SQLite files whose single Content row
 * tells them apart. It then calls host.Run with the command's arguments and checks the status
 * code, the captured output text and the resulting files or rows. Each test creates and disposes
 * its own host, so files and captured lines do not carry over from one test to the next.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using Mtc.Commands;

namespace Tests.Mtc;

public class DatabaseCommandTests
{
    [Fact]
    public void Backup_zips_the_core_and_reports_databases_under_a_dated_name()
    {
        using var host = new MtcHost();
        // The reports database is written beside the core one in DataDir, so the /l list can pick
        // both files.
        MtcHost.CreateDatabase(host.DatabasePath, "core");
        MtcHost.CreateDatabase(Path.Combine(host.DataDir, "ManicTimeReports.db"), "reports");
        var backupDir = Path.Combine(host.Root, "backups");

        // /n sets the archive's name prefix and /l lists which databases go into it.
        var result = host.Run("backup", backupDir, "/n:Daily", "/l:CoreDatabase,ReportsDatabase");

        Assert.Equal(CommandResultStatusCodes.Success, result.StatusCode);
        var zip = Assert.Single(Directory.GetFiles(backupDir));
        // The name is the /n prefix, a space, then the date and time with dashes in place of
        // colons, e.g. Daily 2024-05-01 13-45-07.zip.
        Assert.Matches(@"Daily \d{4}-\d\d-\d\d \d\d-\d\d-\d\d\.zip$", zip);
        using var archive = ZipFile.OpenRead(zip);
        // Order() sorts the entry names, so the check does not depend on the order in which the
        // command writes them.
        Assert.Equal(new[] { "ManicTimeCore.db", "ManicTimeReports.db" }, archive.Entries.Select(e => e.FullName).Order());
    }

    [Fact]
    public void Backup_overwrites_only_with_o_and_keeps_the_newest_k()
    {
        using var host = new MtcHost();
        MtcHost.CreateDatabase(host.DatabasePath, "core");
        var backupDir = Path.Combine(host.Root, "backups");

        // /f fixes the file name, so the second run targets the same path and must fail until /o
        // allows the overwrite.
        Assert.Equal(CommandResultStatusCodes.Success, host.Run("backup", backupDir, "/f:fixed.zip").StatusCode);
        Assert.Equal(CommandResultStatusCodes.Error, host.Run("backup", backupDir, "/f:fixed.zip").StatusCode);
        Assert.Contains("already exists", host.Text);
        Assert.Equal(CommandResultStatusCodes.Success, host.Run("backup", backupDir, "/f:fixed.zip", "/o").StatusCode);

        // Two older backups with the Kept prefix are planted before the run, so the new backup
        // makes three.
        File.WriteAllText(Path.Combine(backupDir, "Kept 2020-01-01 00-00-00.zip"), "");
        File.WriteAllText(Path.Combine(backupDir, "Kept 2021-01-01 00-00-00.zip"), "");
        // /k:2 must leave the two newest of the three: the 2021 file and the one just written.
        Assert.Equal(CommandResultStatusCodes.Success, host.Run("backup", backupDir, "/n:Kept", "/k:2").StatusCode);

        var kept = Directory.GetFiles(backupDir, "Kept *").Select(Path.GetFileName).Order().ToArray();
        Assert.Equal(2, kept.Length);
        // The dated names sort chronologically, so kept[0] being the 2021 file shows that the 2020
        // file was the one deleted.
        Assert.Equal("Kept 2021-01-01 00-00-00.zip", kept[0]);
    }

    [Fact]
    public void Restore_replaces_the_databases_and_the_screenshots_from_a_zip()
    {
        using var host = new MtcHost();
        // The restore targets a folder passed with /d rather than the host's DataDir; the
        // screenshot is then looked for under DataDir.
        var dataDir = Path.Combine(host.Root, "other-data");
        Directory.CreateDirectory(dataDir);
        MtcHost.CreateDatabase(Path.Combine(dataDir, "ManicTimeCore.db"), "current");
        var zip = Path.Combine(host.Root, "backup.zip");
        // The backup's database is built in Root under the same file name, so CreateEntryFromFile
        // stores it as ManicTimeCore.db.
        MtcHost.CreateDatabase(Path.Combine(host.Root, "ManicTimeCore.db"), "from backup");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            archive.CreateEntryFromFile(Path.Combine(host.Root, "ManicTimeCore.db"), "ManicTimeCore.db");
            // The screenshot entry name uses the platform separator, and the last assertion
            // expects the file under host.DataDir, not under the /d folder.
            using var writer = new StreamWriter(archive.CreateEntry($"Screenshots{Path.DirectorySeparatorChar}2024{Path.DirectorySeparatorChar}shot.jpg").Open());
            writer.Write("jpeg");
        }

        var result = host.Run("restore", zip, "/d:" + dataDir);

        Assert.Equal(CommandResultStatusCodes.Success, result.StatusCode);
        Assert.Equal("from backup", MtcHost.ReadDatabase(Path.Combine(dataDir, "ManicTimeCore.db")));
        Assert.Equal("jpeg", File.ReadAllText(Path.Combine(host.DataDir, "Screenshots", "2024", "shot.jpg")));
    }

    /// <summary>
    /// Each case names a backup file that is built below, or for missing.zip never created, plus
    /// the message fragment the command must print.
    /// </summary>
    [Theory]
    [InlineData("missing.zip", "Backup file does not exist")]
    [InlineData("empty.zip", "core database not found")]
    [InlineData("old.sdf", "(.sdf) is not supported")]
    [InlineData("damaged.zip", "Error restoring data")]
    public void Restore_refuses_a_bad_backup_and_keeps_the_current_database(string backupName, string error)
    {
        using var host = new MtcHost();
        MtcHost.CreateDatabase(host.DatabasePath, "current");
        var backup = Path.Combine(host.Root, backupName);
        if (backupName == "empty.zip")
        {
            // An archive with no entries, so there is no core database entry to restore.
            ZipFile.Open(backup, ZipArchiveMode.Create).Dispose();
        }
        else if (backupName == "old.sdf")
        {
            // A non-zip file with the .sdf extension, for which the command must report the format
            // as unsupported.
            File.WriteAllText(backup, "sdf");
        }
        else if (backupName == "damaged.zip")
        {
            using (var archive = ZipFile.Open(backup, ZipArchiveMode.Create))
            {
                archive.CreateEntryFromFile(host.DatabasePath, "ManicTimeCore.db");
            }

            // the entry's compressed data, after its local header, no longer inflates
            var bytes = File.ReadAllBytes(backup);
            // In a zip local file header the fixed part is 30 bytes, with the name length at
            // offset 26 and the extra field length at offset 28, so this offset is the first byte
            // of compressed data. With the 16-character entry name and an empty extra field that
            // is byte 46. Filling four bytes there with 0xFF breaks the deflate stream while the
            // central directory still lists the entry.
            bytes.AsSpan(30 + BitConverter.ToUInt16(bytes, 26) + BitConverter.ToUInt16(bytes, 28), 4).Fill(0xFF);
            File.WriteAllBytes(backup, bytes);
        }

        var result = host.Run("restore", backup);

        Assert.Equal(CommandResultStatusCodes.Error, result.StatusCode);
        Assert.Contains(error, host.Text);
        // Whatever the failure, the database created before the run must still hold its original
        // row.
        Assert.Equal("current", MtcHost.ReadDatabase(host.DatabasePath));
    }

    [Fact]
    public void Restore_into_a_data_folder_with_no_database()
    {
        using var host = new MtcHost();
        var zip = Path.Combine(host.Root, "backup.zip");
        // Here DataDir holds no core database before the run, unlike in the other restore tests.
        MtcHost.CreateDatabase(Path.Combine(host.Root, "ManicTimeCore.db"), "from backup");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            archive.CreateEntryFromFile(Path.Combine(host.Root, "ManicTimeCore.db"), "ManicTimeCore.db");
        }

        // There is no /d argument, so the restore goes into the host's default DataDir.
        Assert.Equal(CommandResultStatusCodes.Success, host.Run("restore", zip).StatusCode);
        Assert.Equal("from backup", MtcHost.ReadDatabase(host.DatabasePath));
    }

    [Fact]
    public void Setpassword_encrypts_the_database_and_backup_opens_it_with_the_stored_password()
    {
        using var host = new MtcHost();
        MtcHost.CreateDatabase(host.DatabasePath, "core");

        Assert.Equal(CommandResultStatusCodes.Success, host.Run("setpassword", "/p:secret").StatusCode);

        // After setpassword, opening without a password must throw a SqliteException, while
        // opening with the new password still reads the row.
        Assert.ThrowsAny<SqliteException>(() => MtcHost.ReadDatabase(host.DatabasePath));
        Assert.Equal("core", MtcHost.ReadDatabase(host.DatabasePath, "secret"));
        // The password is also stored in settings, and the backup that follows must still succeed
        // on the encrypted file.
        Assert.Equal("secret", host.Settings.GetSnapshot().Getdbp());
        Assert.Equal(CommandResultStatusCodes.Success, host.Run("backup", Path.Combine(host.Root, "b")).StatusCode);

        // /o gives the old password with no /p, which must decrypt the file and clear the stored
        // password.
        Assert.Equal(CommandResultStatusCodes.Success, host.Run("setpassword", "/o:secret").StatusCode);
        Assert.Equal("core", MtcHost.ReadDatabase(host.DatabasePath));
        Assert.Null(host.Settings.GetSnapshot().Getdbp());
    }

    [Fact]
    public void Setpassword_with_a_wrong_old_password_fails_and_changes_nothing()
    {
        using var host = new MtcHost();
        // The database is created already encrypted with secret, so /o:wrong cannot open it.
        MtcHost.CreateDatabase(host.DatabasePath, "core", "secret");

        var result = host.Run("setpassword", "/o:wrong", "/p:other");

        Assert.Equal(CommandResultStatusCodes.Error, result.StatusCode);
        // The file still opens with the original password, so the failed command left its
        // encryption unchanged.
        Assert.Equal("core", MtcHost.ReadDatabase(host.DatabasePath, "secret"));
    }

    [Fact]
    public void Resetdb_replaces_the_database_ids()
    {
        // No database is created beforehand; the first resetdb must leave a DatabaseIds table that
        // ReadIds can read.
        using var host = new MtcHost();

        Assert.Equal(CommandResultStatusCodes.Success, host.Run("resetdb").StatusCode);
        var first = ReadIds(host.DatabasePath);
        Assert.Equal(CommandResultStatusCodes.Success, host.Run("resetdb").StatusCode);

        // host.Text holds only the second run's output, because Run clears the captured lines
        // first.
        Assert.Equal("Database ids reset successfully!", host.Text);
        var second = ReadIds(host.DatabasePath);
        Assert.NotEqual(first.DatabaseId, second.DatabaseId);
        Assert.NotEqual(first.EnvironmentId, second.EnvironmentId);
    }

    /// <summary>
    /// Reads both ids from the first DatabaseIds row, opening the file without a password.
    /// </summary>
    private static (string DatabaseId, string EnvironmentId) ReadIds(string path)
    {
        using var connection = Finkit.ManicTime.Shared.DatabaseEncryption.SqliteDatabase.Open(path, null);
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT DatabaseId, EnvironmentId FROM DatabaseIds";
        using var reader = command.ExecuteReader();
        reader.Read();
        return (reader.GetString(0), reader.GetString(1));
    }
}
