/*
 * Stores SFTP connection profiles and recent HTTP URLs in one JSON file. Passwords, key
 * passphrases and history entries are encrypted with Windows DPAPI for the current user. Load
 * reads the file, repairs null lists and duplicate IDs, and encrypts any plaintext history
 * entries, then writes the file back if anything changed. The profile and history editing methods
 * only change memory. Save writes through a temporary file, and the TryPersist and TryClear
 * helpers restore the previous in-memory history when saving fails.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LargeFileViewer.Utils;

namespace LargeFileViewer.Models;

public sealed class SftpProfile
{
    /// <summary>
    /// Each new profile gets a fresh 32-character hex GUID. UpsertProfile and RemoveProfile match
    /// on this Id, and Load replaces blank or repeated values.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; } = 22;
    public string Username { get; set; } = "";
    public string PasswordEncrypted { get; set; } = "";
    public string KeyFilePath { get; set; } = "";
    public string KeyPassphraseEncrypted { get; set; } = "";
    public string HostKeyFingerprint { get; set; } = "";
    public string DefaultRemotePath { get; set; } = "";

    [JsonIgnore]
    public string EffectiveStartPath =>
        string.IsNullOrWhiteSpace(DefaultRemotePath)
            ? (string.IsNullOrWhiteSpace(LastRemotePath) ? "/" : LastRemotePath)
            : DefaultRemotePath;

    public string LastRemotePath { get; set; } = "/";

    [JsonIgnore]
    public string Password
    {
        // The plaintext properties are views over the encrypted fields. Reading decrypts on every
        // access and yields "" if decryption fails.
        get => DecryptDpapi(PasswordEncrypted);
        set => PasswordEncrypted = EncryptDpapi(value);
    }

    [JsonIgnore]
    public string KeyPassphrase
    {
        get => DecryptDpapi(KeyPassphraseEncrypted);
        set => KeyPassphraseEncrypted = EncryptDpapi(value);
    }

    internal static string EncryptDpapi(string plain)
    {
        if (string.IsNullOrEmpty(plain)) return "";
        // CurrentUser scope means only the same Windows user account can decrypt. The output is
        // Base64 so it can be stored in JSON.
        byte[] data = System.Security.Cryptography.ProtectedData.Protect(
            System.Text.Encoding.UTF8.GetBytes(plain), null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(data);
    }

    internal static string DecryptDpapi(string encrypted)
    {
        if (string.IsNullOrEmpty(encrypted)) return "";
        // Bad Base64, data encrypted by another user or machine, and corrupt bytes all become an
        // empty string instead of an exception.
        try
        {
            byte[] data = System.Security.Cryptography.ProtectedData.Unprotect(
                Convert.FromBase64String(encrypted), null,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(data);
        }
        catch { return ""; }
    }
}

public sealed class RemoteProfiles
{
    /// <summary>
    /// Marks history entries that are encrypted. Entries without this prefix are treated as legacy
    /// plaintext.
    /// </summary>
    private const string DpapiPrefix = "dpapi:";
    private static readonly JsonSerializerOptions _options = new() { WriteIndented = true };
    private static readonly string _path = AppPaths.RemoteProfilesFile;

    public List<SftpProfile> SftpProfiles { get; set; } = new();
    public List<string> HttpHistory { get; set; } = new();

    public static RemoteProfiles Load()
    {
        try
        {
            if (File.Exists(_path))
            {
                string json = File.ReadAllText(_path, System.Text.Encoding.UTF8);
                // A JSON literal null deserializes to null, so an empty instance is used in its
                // place.
                var loaded = JsonSerializer.Deserialize<RemoteProfiles>(json, _options) ?? new RemoteProfiles();
                bool needsSave = loaded.NormalizeLoadedData();
                if (loaded.EncryptLegacyHttpHistory())
                    needsSave = true;
                if (needsSave)
                    loaded.Save(out _);

                return loaded;
            }
        }
        catch { }
        // A missing file, or any read, parse or repair error, gives an empty instance without
        // reporting anything.
        return new RemoteProfiles();
    }

    public bool Save(out string? error)
    {
        string? tempPath = null;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Writes to a uniquely named temp file beside the target. The final Move then replaces
            // the file in one step, and a failed write leaves the old file untouched.
            tempPath = _path + ".tmp." + Guid.NewGuid().ToString("N");
            File.WriteAllText(tempPath, JsonSerializer.Serialize(this, _options), System.Text.Encoding.UTF8);
            File.Move(tempPath, _path, true);
            error = null;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
        finally
        {
            // This also runs after a successful Move, but the temp file is gone by then. It only
            // removes files left by a failed write or move.
            if (!string.IsNullOrEmpty(tempPath) && File.Exists(tempPath))
            {
                try { File.Delete(tempPath); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Returns true when a list was null, a null profile was dropped, an Id was replaced or a blank
    /// history entry was removed. Null string fields are filled in but do not count as a change.
    /// </summary>
    private bool NormalizeLoadedData()
    {
        bool changed = false;

        if (SftpProfiles == null)
        {
            SftpProfiles = new List<SftpProfile>();
            changed = true;
        }

        if (HttpHistory == null)
        {
            HttpHistory = new List<string>();
            changed = true;
        }

        int beforeProfiles = SftpProfiles.Count;
        SftpProfiles = SftpProfiles.Where(p => p != null).ToList();
        if (SftpProfiles.Count != beforeProfiles)
            changed = true;

        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var profile in SftpProfiles)
        {
            // The first occurrence keeps its Id. A later duplicate or a blank Id gets a new GUID,
            // which is added to the set so it cannot clash either.
            if (string.IsNullOrWhiteSpace(profile.Id) || !seenIds.Add(profile.Id))
            {
                profile.Id = Guid.NewGuid().ToString("N");
                seenIds.Add(profile.Id);
                changed = true;
            }

            profile.Name ??= "";
            profile.Host ??= "";
            profile.Username ??= "";
            profile.PasswordEncrypted ??= "";
            profile.KeyFilePath ??= "";
            profile.KeyPassphraseEncrypted ??= "";
            profile.HostKeyFingerprint ??= "";
            profile.DefaultRemotePath ??= "";
            profile.LastRemotePath ??= "/";
        }

        int beforeHistory = HttpHistory.Count;
        HttpHistory = HttpHistory.Where(value => !string.IsNullOrWhiteSpace(value)).ToList();
        if (HttpHistory.Count != beforeHistory)
            changed = true;

        return changed;
    }

    /// <summary>
    /// Returns the decrypted history, newest first. Entries that fail to decrypt come back empty
    /// and are skipped.
    /// </summary>
    public IReadOnlyList<string> GetHttpHistory()
    {
        var results = new List<string>();
        foreach (string rawValue in HttpHistory)
        {
            string decoded = DecryptHistoryValue(rawValue);
            if (!string.IsNullOrWhiteSpace(decoded))
                results.Add(decoded);
        }

        return results;
    }

    public void AddHttpHistory(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return;
        // Works on decrypted values. Adding "b" to [a, b, c] gives [b, a, c], and any entries past
        // 30 are cut from the end.
        var list = GetHttpHistory().ToList();
        list.RemoveAll(u => string.Equals(u, url, StringComparison.Ordinal));
        list.Insert(0, url);
        if (list.Count > 30) list.RemoveRange(30, list.Count - 30);
        // Every entry is re-encrypted here, so entries that GetHttpHistory could not decrypt are
        // dropped from storage.
        HttpHistory = list.Select(u => DpapiPrefix + SftpProfile.EncryptDpapi(u)).ToList();
    }

    public void ClearHttpHistory() => HttpHistory.Clear();

    private bool EncryptLegacyHttpHistory()
    {
        bool changed = false;

        // Runs backwards so that RemoveAt does not shift entries that have not been visited yet.
        for (int i = HttpHistory.Count - 1; i >= 0; i--)
        {
            string value = HttpHistory[i];
            if (value.StartsWith(DpapiPrefix, StringComparison.Ordinal))
                continue;

            try
            {
                HttpHistory[i] = DpapiPrefix + SftpProfile.EncryptDpapi(value);
            }
            catch
            {
                HttpHistory.RemoveAt(i);
            }

            // Set for removals as well as conversions, so Load re-saves in both cases.
            changed = true;
        }

        return changed;
    }

    private static string DecryptHistoryValue(string value)
    {
        // Values without the prefix are returned as the stored plaintext.
        return value.StartsWith(DpapiPrefix, StringComparison.Ordinal)
            ? SftpProfile.DecryptDpapi(value[DpapiPrefix.Length..])
            : value;
    }

    public bool TryPersistHttpHistory(string url, out string? error)
    {
        // Takes a copy of the encrypted list so that a failed add or save leaves the in-memory
        // history as it was.
        var previousHistory = new List<string>(HttpHistory);
        try
        {
            AddHttpHistory(url);
            if (Save(out error))
                return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
        }

        HttpHistory = previousHistory;
        return false;
    }

    public bool TryClearHttpHistory(out string? error)
    {
        var previousHistory = new List<string>(HttpHistory);
        ClearHttpHistory();
        if (Save(out error))
            return true;

        HttpHistory = previousHistory;
        return false;
    }

    public void UpsertProfile(SftpProfile profile)
    {
        // Matches by Id: an existing profile object is replaced wholesale, otherwise the profile
        // is appended.
        int idx = SftpProfiles.FindIndex(p => p.Id == profile.Id);
        if (idx >= 0)
            SftpProfiles[idx] = profile;
        else
            SftpProfiles.Add(profile);
    }

    public void RemoveProfile(string id)
    {
        SftpProfiles.RemoveAll(p => p.Id == id);
    }
}
