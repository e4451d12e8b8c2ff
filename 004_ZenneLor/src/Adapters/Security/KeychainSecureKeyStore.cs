/*
 * Stores string secrets as generic-password items in the macOS Keychain by calling
 * Security.framework and CoreFoundation through P/Invoke, addressing each item by the UTF-8 bytes
 * of the fixed service name plus the caller's key as the account name. Get, Set and Delete each
 * validate the key with SecureKeyName first, then look the item up with
 * SecKeychainFindGenericPassword. Set then either modifies the found item in place or adds a new
 * one, and Delete removes the found item. Each method frees the returned password buffer and
 * releases the item reference in a finally block. Failures are logged and returned as null, false
 * or a plain return rather than thrown.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using VelvoVo.ZenneLor.Contracts.Logging;
using VelvoVo.ZenneLor.Contracts.Security;

namespace VelvoVo.ZenneLor.Runtime.Adapters.Security
{
    /// <summary>
    /// Reads and writes secrets through the macOS Keychain.
    ///
    /// If the Keychain cannot be reached, <see cref="Get"/> returns null and
    /// <see cref="Set"/> returns false — callers must handle a null key.
    ///
    /// Items are stored as generic passwords keyed by (service, key). The service
    /// is fixed per build configuration by <see cref="SecureKeyStoreFactory"/>.
    /// </summary>
    public sealed class KeychainSecureKeyStore : ISecureKeyStore
    {
        private const string SecurityFramework = "/System/Library/Frameworks/Security.framework/Security";
        private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        /// <summary>
        /// These are OSStatus codes. -25300 is errSecItemNotFound, which every method treats as an
        /// ordinary "nothing stored" outcome, not as an error.
        /// </summary>
        private const int ErrSecSuccess = 0;
        private const int ErrSecItemNotFound = -25300;

        private readonly ILogger _logger;
        /// <summary>
        /// Items are addressed by the pair (service, key), so two stores built with different
        /// service names see separate items for the same key.
        /// </summary>
        private readonly string _serviceName;

        public KeychainSecureKeyStore(ILogger logger, string serviceName)
        {
            _logger = logger;
            _serviceName = serviceName;
        }

        /// <summary>
        /// Returns null for an invalid key, a missing item, an empty value, a failing OSStatus or a
        /// caught exception, so a null result alone does not tell the caller which case happened.
        /// </summary>
        public string Get(string key)
        {
            if (!SecureKeyName.IsValid(key))
                return null;

            var serviceBytes = Utf8(_serviceName);
            var accountBytes = Utf8(key);

            // Both handles start at IntPtr.Zero, so the finally block frees only what the native
            // call actually filled in, even when an exception leaves them unset.
            var itemRef = IntPtr.Zero;
            var data = IntPtr.Zero;
            try
            {
                // The lengths are byte counts, not character counts: a key such as "café" is 4
                // characters but 5 UTF-8 bytes.
                int status = SecKeychainFindGenericPassword(
                    IntPtr.Zero,                     // default keychain search list
                    (uint)serviceBytes.Length, serviceBytes,
                    (uint)accountBytes.Length, accountBytes,
                    out uint length, out data, out itemRef);

                if (status == ErrSecItemNotFound)
                    return null;                     // normal: nothing stored yet

                if (status != ErrSecSuccess)
                {
                    _logger.LogWarning($"[KeychainSecureKeyStore] Find failed for '{key}': OSStatus {status}.");
                    return null;
                }

                // An item that holds zero bytes reads back as null, the same as having no item.
                if (data == IntPtr.Zero || length == 0)
                    return null;

                // The data pointer refers to Keychain-owned memory that the finally block frees,
                // so the bytes must be copied into a managed array before decoding.
                var bytes = new byte[length];
                Marshal.Copy(data, bytes, 0, (int)length);
                return Encoding.UTF8.GetString(bytes);
            }
            catch (Exception e)
            {
                _logger.LogWarning($"[KeychainSecureKeyStore] Read failed for '{key}': {e.Message}");
                return null;
            }
            finally
            {
                if (data != IntPtr.Zero)
                    SecKeychainItemFreeContent(IntPtr.Zero, data);
                if (itemRef != IntPtr.Zero)
                    CFRelease(itemRef);
            }
        }

        /// <summary>
        /// Returns true once the value is stored. For a null value it returns true after calling
        /// Delete, which reports no status, so that true does not confirm the item was removed.
        /// </summary>
        public bool Set(string key, string value)
        {
            if (!SecureKeyName.IsValid(key))
            {
                _logger.LogWarning($"[KeychainSecureKeyStore] Rejected key '{key}': letters, digits, '_' and '-' only.");
                return false;
            }

            // A null value means "remove the secret", not "store an empty string".
            if (value == null)
            {
                Delete(key);
                return true;
            }

            var serviceBytes = Utf8(_serviceName);
            var accountBytes = Utf8(key);
            var valueBytes = Encoding.UTF8.GetBytes(value);

            var itemRef = IntPtr.Zero;
            var existing = IntPtr.Zero;
            try
            {
                // Update in place when an item already exists.
                int findStatus = SecKeychainFindGenericPassword(
                    IntPtr.Zero,
                    (uint)serviceBytes.Length, serviceBytes,
                    (uint)accountBytes.Length, accountBytes,
                    out _, out existing, out itemRef);

                // Updating the existing item keeps a single item per (service, key). An add for a
                // pair that already exists would fail instead of replacing the value.
                if (findStatus == ErrSecSuccess && itemRef != IntPtr.Zero)
                {
                    // Passing IntPtr.Zero as the attribute list changes only the password data and
                    // leaves the service and account unchanged.
                    int updateStatus = SecKeychainItemModifyAttributesAndData(
                        itemRef, IntPtr.Zero, (uint)valueBytes.Length, valueBytes);

                    if (updateStatus != ErrSecSuccess)
                    {
                        _logger.LogWarning($"[KeychainSecureKeyStore] Update failed for '{key}': OSStatus {updateStatus}.");
                        return false;
                    }
                    return true;
                }

                // Any other outcome aborts without adding. This includes a success status that
                // comes back with a zero item reference: the status is 0, which is not -25300, so
                // the method returns false.
                if (findStatus != ErrSecItemNotFound)
                {
                    _logger.LogWarning($"[KeychainSecureKeyStore] Find-before-write failed for '{key}': OSStatus {findStatus}.");
                    return false;
                }

                // This is reached only when the find returned errSecItemNotFound.
                int addStatus = SecKeychainAddGenericPassword(
                    IntPtr.Zero,
                    (uint)serviceBytes.Length, serviceBytes,
                    (uint)accountBytes.Length, accountBytes,
                    (uint)valueBytes.Length, valueBytes,
                    out var createdItem);

                // The add hands back a reference to the new item. Set has no use for it, so it is
                // released straight away on both success and failure.
                if (createdItem != IntPtr.Zero)
                    CFRelease(createdItem);

                if (addStatus != ErrSecSuccess)
                {
                    _logger.LogWarning($"[KeychainSecureKeyStore] Add failed for '{key}': OSStatus {addStatus}.");
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                _logger.LogWarning($"[KeychainSecureKeyStore] Write failed for '{key}': {e.Message}");
                return false;
            }
            finally
            {
                // The find also returned the old password bytes, although only itemRef is used
                // here. They still have to be freed.
                if (existing != IntPtr.Zero)
                    SecKeychainItemFreeContent(IntPtr.Zero, existing);
                if (itemRef != IntPtr.Zero)
                    CFRelease(itemRef);
            }
        }

        /// <summary>
        /// Deleting needs an item reference, so the item is looked up first. A missing item is a
        /// silent no-op, and other failures are only logged.
        /// </summary>
        public void Delete(string key)
        {
            if (!SecureKeyName.IsValid(key))
                return;

            var serviceBytes = Utf8(_serviceName);
            var accountBytes = Utf8(key);

            var itemRef = IntPtr.Zero;
            var data = IntPtr.Zero;
            try
            {
                int findStatus = SecKeychainFindGenericPassword(
                    IntPtr.Zero,
                    (uint)serviceBytes.Length, serviceBytes,
                    (uint)accountBytes.Length, accountBytes,
                    out _, out data, out itemRef);

                if (findStatus == ErrSecItemNotFound)
                    return;

                if (findStatus != ErrSecSuccess || itemRef == IntPtr.Zero)
                {
                    _logger.LogWarning($"[KeychainSecureKeyStore] Find-before-delete failed for '{key}': OSStatus {findStatus}.");
                    return;
                }

                int deleteStatus = SecKeychainItemDelete(itemRef);
                if (deleteStatus != ErrSecSuccess)
                    _logger.LogWarning($"[KeychainSecureKeyStore] Delete failed for '{key}': OSStatus {deleteStatus}.");
            }
            catch (Exception e)
            {
                _logger.LogWarning($"[KeychainSecureKeyStore] Delete failed for '{key}': {e.Message}");
            }
            finally
            {
                if (data != IntPtr.Zero)
                    SecKeychainItemFreeContent(IntPtr.Zero, data);
                if (itemRef != IntPtr.Zero)
                    CFRelease(itemRef);
            }
        }

        /// <summary>
        /// Used for the service and account names. Set encodes the secret value the same way
        /// inline.
        /// </summary>
        private static byte[] Utf8(string value)
        {
            return Encoding.UTF8.GetBytes(value);
        }

        // --- Security.framework (legacy keychain API) -------------------------

        [DllImport(SecurityFramework, EntryPoint = "SecKeychainAddGenericPassword")]
        private static extern int SecKeychainAddGenericPassword(
            IntPtr keychain,
            uint serviceNameLength, byte[] serviceName,
            uint accountNameLength, byte[] accountName,
            uint passwordLength, byte[] passwordData,
            out IntPtr itemRef);

        /// <summary>
        /// On success, passwordData and itemRef are native allocations. The caller frees them with
        /// SecKeychainItemFreeContent and CFRelease, as the finally blocks do.
        /// </summary>
        [DllImport(SecurityFramework, EntryPoint = "SecKeychainFindGenericPassword")]
        private static extern int SecKeychainFindGenericPassword(
            IntPtr keychainOrArray,
            uint serviceNameLength, byte[] serviceName,
            uint accountNameLength, byte[] accountName,
            out uint passwordLength, out IntPtr passwordData,
            out IntPtr itemRef);

        /// <summary>
        /// A null attrList leaves the item's attributes untouched and replaces only its data.
        /// </summary>
        [DllImport(SecurityFramework, EntryPoint = "SecKeychainItemModifyAttributesAndData")]
        private static extern int SecKeychainItemModifyAttributesAndData(
            IntPtr itemRef, IntPtr attrList,
            uint length, byte[] data);

        [DllImport(SecurityFramework, EntryPoint = "SecKeychainItemDelete")]
        private static extern int SecKeychainItemDelete(IntPtr itemRef);

        [DllImport(SecurityFramework, EntryPoint = "SecKeychainItemFreeContent")]
        private static extern int SecKeychainItemFreeContent(IntPtr attrList, IntPtr data);

        // --- CoreFoundation ---------------------------------------------------

        [DllImport(CoreFoundation, EntryPoint = "CFRelease")]
        private static extern void CFRelease(IntPtr cf);
    }

    /// <summary>Shared rule for secure key names.</summary>
    internal static class SecureKeyName
    {
        /// <summary>
        /// Filesystem-safe: the name is used directly as a file name.
        /// Forward and back slashes are the load-bearing part of this check.
        /// </summary>
        public static bool IsValid(string key)
        {
            // Null, empty and all-whitespace keys are rejected before any character is inspected.
            if (string.IsNullOrWhiteSpace(key))
                return false;

            foreach (var c in key)
            {
                // char.IsLetterOrDigit accepts Unicode letters and digits, not only ASCII. For
                // example, "api-token_2" and "clé" pass, while "a.b", "a b" and "a/b" fail.
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '-')
                    return false;
            }
            return true;
        }
    }
}
