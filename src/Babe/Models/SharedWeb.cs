/*
 * Loads a manifest and asset files from a directory and builds injectable script text from them,
 * plus static helpers that check addresses and build host command script. The constructor reads
 * every asset that any recipe names, so a missing file or bad name fails at construction instead
 * of in Compose. Compose emits the manifest JSON, the recipe's styles keyed by file name,
 * bridge.js, then the recipe scripts in order.
 */
using System.Text.Json; using System.Linq; using System.Text.RegularExpressions;
namespace Babe.Models;
public sealed class SharedWeb {
 readonly string directory, manifestJson; public Manifest Config { get; }
 public SharedWeb(string? directory = null) {
  this.directory = directory ?? Path.Combine(AppContext.BaseDirectory, "SharedWeb");
  // A null result throws, and only manifest version 1 is accepted.
  manifestJson = Read("manifest.json"); Config = JsonSerializer.Deserialize<Manifest>(manifestJson, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? throw new InvalidDataException("Missing shared manifest.");
  if (Config.Version != 1) throw new InvalidDataException("Unsupported shared manifest version.");
  foreach (var recipe in Config.Recipes.Values) foreach (var name in recipe.Scripts.Concat(recipe.Styles)) Read(name);
 }

 string Read(string name) {
  // Names carrying any directory part are rejected, so reads stay at the top level of the asset
  // directory.
  if (Path.GetFileName(name) != name) throw new InvalidDataException("Invalid asset name.");
  return File.ReadAllText(Path.Combine(directory, name));
 }

 public string Compose(string name) {
  var recipe = Config.Recipes[name];
  var styles = recipe.Styles.ToDictionary(x => x, Read);
  // The ||= keeps an existing babeShared object, so styles from later compositions merge into it
  // instead of replacing it.
  return $$$"""
window.babeShared ||= {config:{{{manifestJson}}},styles:{}};
Object.assign(window.babeShared.styles,{{{JsonSerializer.Serialize(styles)}}});
{{{Read("bridge.js")}}}
{{{string.Join("\n", recipe.Scripts.Select(Read))}}}
""";
 }

 /// <summary>
 /// Name and arguments are JSON-serialized into script literals; the ?. makes the call a no-op when
 /// babeHost is absent.
 /// </summary>
 public static string Command(string name, params object?[] args) =>
  $"window.babeHost?.invoke({JsonSerializer.Serialize(name)},{JsonSerializer.Serialize(args)})";

 public static bool SiteUri(string value, out Uri uri) {
  // Only https on the one fixed host, default port and no user info pass; on failure uri is set to
  // null.
  if (Uri.TryCreate(value, UriKind.Absolute, out uri!) && uri.Scheme == "https" && uri.Host == "chaturbate.com" && uri.IsDefaultPort && uri.UserInfo.Length == 0) return true;
  uri = null!; return false;
 }

 /// <summary>
 /// The path must be one segment of letters, digits and underscores with an optional trailing
 /// slash, not a listed account or navigation word, compared ignoring case: "/abc/" passes,
 /// "/Login" fails.
 /// </summary>
 public static bool PerformerUri(string value, out Uri uri) =>
  SiteUri(value, out uri) && Regex.IsMatch(uri.AbsolutePath, "^/[a-zA-Z0-9_]+/?$") && !new[] { "login", "signin", "logout", "accounts", "tags", "auth", "registration" }.Contains(uri.AbsolutePath.Trim('/'), StringComparer.OrdinalIgnoreCase);

 public static bool ListPageUri(string value, string current, string category, out Uri page) {
  // The page path must equal the current path exactly, and the current path must match the
  // category path ignoring trailing slashes.
  if (!SiteUri(value, out page) || !SiteUri(current, out var active) || !SiteUri(category, out var expected)) return false;
  return page.AbsolutePath == active.AbsolutePath && active.AbsolutePath.TrimEnd('/') == expected.AbsolutePath.TrimEnd('/');
 }

 public static bool SameDocument(string a, string b) => Uri.TryCreate(a, UriKind.Absolute, out var x) && Uri.TryCreate(b, UriKind.Absolute, out var y) && x.Equals(y);

 public static Uri? Address(string text) {
  text = text.Trim(); if (text.Length == 0 || text.Any(char.IsWhiteSpace)) return null;
  if (!text.Contains("://")) text = "https://" + text;
  if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Host.Length == 0 || uri.Scheme is not ("http" or "https") || uri.UserInfo.Length != 0) return null;
  return uri;
 }
}
