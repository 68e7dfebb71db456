/*
 * Fixed values the downloader checks against: an RSA public key, the manifest address and the
 * expected package size, SHA-256, top folder and file count.
 */
namespace PublicDownloader {
internal static class Config {
 /// <summary>
 /// Public modulus and exponent only, in the RSAKeyValue XML layout that ToXmlString(false) writes.
 /// </summary>
 public const string PublicKeyXml="<RSAKeyValue><Modulus>wcFFi4rUARw2xe1/XE1yy2Pq3l8Irc9nwH914pXXe8S8kfoGOaYFznsXdVva6346SnG0VLsdK76T4wMozD3miPM9vjvPHG5dGgPTyjgMSfklK8PR5EXbb/3MlQcLtJByxnh95iFiUBncE9BMo+xLecT1dG080eeSbCtHm9jls7CSDd9L+6VygJfFPOUY7HnON44GysSmeeP0IWW+X2s+ij4SRzbv+yRf+mhZNtCxr3sWCm9wJj6ZpHgPJL1mQGqUd/RuRMWgi9cD4JndALTioc63Tx4y9ZNuvND44Lww2xGVJVbEYI1yipOIBG3c1nLhSLEysKGcSVaNS0F3A39Sz8dhwotFFqC1w/h/2MSghhScYNyKy2XLDLUYPSK46m5OdsQDnz4sqUQEKyam0S9FOW5J1+rHd6SMni2YabOWh5llHXrCOOtxh2SfA7dntFffFEHSpXFx+yvY2C5W3BhsXoqgTeGf88ByTkUgzI8nmqS3ftIWDivkVRFxFHOyP82L</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
 /// <summary>
 /// URL of release.json. The environment variable PUBLIC_DOWNLOADER_BOOTSTRAP, when set, takes the
 /// place of the fixed address.
 /// </summary>
 public static string Bootstrap { get { return System.Environment.GetEnvironmentVariable("PUBLIC_DOWNLOADER_BOOTSTRAP") ?? "http://203.0.113.10:58080/downloads/release.json"; } }
 /// <summary>
 /// The self-tests put every archive entry under Root and pass it to Engine.SafeName and as
 /// Release.root.
 /// </summary>
 public const long PackageSize=5542912000; public const string PackageHash="6c49c60b9091d6ac5098306814711c9500f9b363f01598785168862844422ab3"; public const string Root="client-pc-hades1"; public const int Files=6849;
}}
