using System.Collections.Generic;

/// <summary>One payload file listed in manifest.json.</summary>
class UpdateManifestFile
{
    public string Path;
    public string Sha256;
    public long Size;
}

/// <summary>Parsed manifest.json of a .update package.</summary>
class UpdateManifest
{
    public string Format;
    public string Version;
    public string MinVersion;
    public string Platform;
    public string ChangelogRu;
    public string ChangelogEn;
    public List<UpdateManifestFile> Files = new List<UpdateManifestFile>();
    public List<string> Delete = new List<string>();
}
