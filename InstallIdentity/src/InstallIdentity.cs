/*
 * Works as a helper with two modes, chosen by its arguments, and reports every outcome as an exit
 * code. Given one 32-character lowercase hex token and run without administrator rights, it stores
 * the caller's user SID under a key named after that token in the 32-bit view of the current
 * user's registry. Given "--verify" plus two directory paths and a SID, and run as administrator,
 * it checks that the directories are separate real local folders, each with exactly the expected
 * protected ACL. Any exception becomes exit code 6.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using Microsoft.Win32;

internal static class InstallIdentity {
 private static int Main(string[] args) {
  try {
   if (args.Length == 4 && args[0] == "--verify") return VerifyPermissions(args[1], args[2], args[3]);
   if (args.Length != 1 || !Regex.IsMatch(args[0], "\\A[a-f0-9]{32}\\z")) return 2;
   using (WindowsIdentity identity = WindowsIdentity.GetCurrent()) {
    if (new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator)) return 3;
    string sid = identity.User.Value;
    // Only SIDs starting S-1-5-21- or S-1-12-1- with at least one more numeric part pass; any
    // other SID returns 4.
    if (!Regex.IsMatch(sid, "\\AS-1-(5-21|12-1)(-[0-9]+)+\\z")) return 4;
    using (RegistryKey hive = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32)) {
     string keyName = "Software\\LanlaNixInstallerIdentity-" + args[0];
     // If a key for this token already exists, it returns 5, so an existing record is never
     // overwritten.
     using (RegistryKey existing = hive.OpenSubKey(keyName)) if (existing != null) return 5;
     using (RegistryKey key = hive.CreateSubKey(keyName)) key.SetValue("Sid", sid, RegistryValueKind.String);
    }
   }
   return 0;
  } catch {
   return 6;
  }
 }
 private static int VerifyPermissions(string game, string maintenance, string playerSid) {
  if (!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) return 7;
  if (!Regex.IsMatch(playerSid, "\\AS-1-(5-21|12-1)(-[0-9]+)+\\z")) return 8;
  game = SafeDirectory(game); maintenance = SafeDirectory(maintenance);
  // Returns 9 if the paths are equal or one lies inside the other, ignoring case. Appending a
  // backslash stops C:\Game from counting as inside C:\Games.
  if (game.Equals(maintenance, StringComparison.OrdinalIgnoreCase) || game.StartsWith(maintenance + "\\", StringComparison.OrdinalIgnoreCase) || maintenance.StartsWith(game + "\\", StringComparison.OrdinalIgnoreCase)) return 9;
  // Only the game directory must grant the player SID its write and delete rights; the maintenance
  // directory must have no entry for the player.
  CheckAcl(game, playerSid); CheckAcl(maintenance, null);
  return 0;
 }
 private static string SafeDirectory(string path) {
  // Only paths that start with a drive letter and backslash pass; relative and UNC paths throw.
  if (!Regex.IsMatch(path, "\\A[A-Za-z]:\\\\")) throw new InvalidOperationException();
  path = Path.GetFullPath(path).TrimEnd('\\');
  // Walks from the directory up to the drive root, and throws if any level is missing or is a
  // reparse point such as a junction or symlink.
  for (DirectoryInfo current = new DirectoryInfo(path); current != null; current = current.Parent) if (!current.Exists || (current.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException();
  return path;
 }
 private static void CheckAcl(string path, string playerSid) {
  DirectorySecurity acl = Directory.GetAccessControl(path);
  // Inheritance from the parent must be blocked, and the owner must be the built-in Administrators
  // group.
  if (!acl.AreAccessRulesProtected || acl.GetOwner(typeof(SecurityIdentifier)).Value != "S-1-5-32-544") throw new InvalidOperationException();
  Dictionary<string, FileSystemRights> expected = new Dictionary<string, FileSystemRights>();
  expected.Add("S-1-5-18", FileSystemRights.FullControl);
  expected.Add("S-1-5-32-544", FileSystemRights.FullControl);
  expected.Add("S-1-5-32-545", FileSystemRights.ReadData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize);
  if (playerSid != null) expected.Add(playerSid, FileSystemRights.ReadData | FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.ReadExtendedAttributes | FileSystemRights.WriteExtendedAttributes | FileSystemRights.ExecuteFile | FileSystemRights.ReadAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ReadPermissions | FileSystemRights.Synchronize);
  AuthorizationRuleCollection rules = acl.GetAccessRules(true, true, typeof(SecurityIdentifier));
  // Removing each matched identity means a duplicate entry fails its second lookup. With the equal
  // count, this makes the rules match the expected set exactly.
  if (rules.Count != expected.Count) throw new InvalidOperationException();
  foreach (FileSystemAccessRule rule in rules) {
   FileSystemRights rights;
   if (!expected.TryGetValue(rule.IdentityReference.Value, out rights) || rule.AccessControlType != AccessControlType.Allow || rule.IsInherited || rule.InheritanceFlags != (InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit) || rule.PropagationFlags != PropagationFlags.None || rule.FileSystemRights != rights) throw new InvalidOperationException();
   expected.Remove(rule.IdentityReference.Value);
  }
 }
}
