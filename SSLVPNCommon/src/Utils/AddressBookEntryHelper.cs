/*
 * Helpers for address book entries of three concrete kinds: OpenVpnEntry, BrivavikEntry and
 * BrivavikSsoEntry. Cloning and the completeness check switch on the runtime type and throw
 * NotImplementedException for any other entry. The name, login, address and port validators work
 * on raw strings rather than on entries. ParsePort holds the port rules, and the string overload
 * of IsPortValid reuses it.
 */
using SSLVPNCommon.Models.AddressBook;
using SSLVPNCommon.Models.AddressBook.Interfaces;

namespace SSLVPNCommon.Utils;

public static class AddressBookEntryHelper
{
    public static IAddressBookEntry CloneEntry(this IAddressBookEntry entry)
    {
        // Each arm copies the listed properties into a new instance of the same type; a null entry
        // matches no type pattern and also reaches the throwing arm.
        return entry switch
        {
            OpenVpnEntry openVpn => new OpenVpnEntry()
            {
                Id = openVpn.Id,
                Name = openVpn.Name,
                Description = openVpn.Description,
                Login = openVpn.Login,
                Password = openVpn.Password,
                Otp = openVpn.Otp,
                AutoMount = openVpn.AutoMount,
                OvpnFilePath = openVpn.OvpnFilePath,
                IsFavorite = openVpn.IsFavorite,
                IsLastConnection = openVpn.IsLastConnection
            },
            BrivavikEntry brivavikEntry => new BrivavikEntry()
            {
                Id = brivavikEntry.Id,
                Name = brivavikEntry.Name,
                Address = brivavikEntry.Address,
                Port = brivavikEntry.Port,
                AutoMount = brivavikEntry.AutoMount,
                Login = brivavikEntry.Login,
                Description = brivavikEntry.Description,
                Otp = brivavikEntry.Otp,
                FallbackAddress = brivavikEntry.FallbackAddress,
                FallbackPort = brivavikEntry.FallbackPort,
                Password = brivavikEntry.Password,
                IsFavorite = brivavikEntry.IsFavorite,
                IsLastConnection = brivavikEntry.IsLastConnection,
                CertHash = brivavikEntry.CertHash
            },
            BrivavikSsoEntry brivavikSsoEntry => new BrivavikSsoEntry()
            {
                Id = brivavikSsoEntry.Id,
                Name = brivavikSsoEntry.Name,
                Address = brivavikSsoEntry.Address,
                Port = brivavikSsoEntry.Port,
                Description = brivavikSsoEntry.Description,
                AutoMount = brivavikSsoEntry.AutoMount,
                IsFavorite = brivavikSsoEntry.IsFavorite,
                IsLastConnection = brivavikSsoEntry.IsLastConnection,
                CertHash = brivavikSsoEntry.CertHash
            },
            _ => throw new NotImplementedException()
        };
    }

    public static bool IsEntryComplete(this IAddressBookEntry entry)
    {
        // OpenVPN entries need a non-blank file path, login and password and Otp false; Brivavik
        // entries need a non-blank address, login and password, Port above zero and Otp false; SSO
        // entries always pass.
        return entry switch
        {
            OpenVpnEntry openVpn => !string.IsNullOrWhiteSpace(openVpn.OvpnFilePath) && !string.IsNullOrWhiteSpace(openVpn.Login) && !string.IsNullOrWhiteSpace(openVpn.Password) && openVpn.Otp == false,
            BrivavikEntry brivavikEntry => !string.IsNullOrWhiteSpace(brivavikEntry.Address) && !string.IsNullOrWhiteSpace(brivavikEntry.Login) && !string.IsNullOrWhiteSpace(brivavikEntry.Password) && (brivavikEntry.Port > 0) && brivavikEntry.Otp == false,
            BrivavikSsoEntry brivavikSsoEntry => true,
            _ => throw new NotImplementedException()
        };
    }

    public static BrivavikSsoEntry ConvertFromBrivavikEntry(this IAddressBookEntryWithBrivavikInfos entry)
    {
        // Only the connection and display fields are carried over; login, password, Otp and the
        // fallback address and port are not set on the result.
        return new BrivavikSsoEntry
        {
            Id = entry.Id,
            Name = entry.Name,
            Address = entry.Address,
            Port = entry.Port,
            Description = entry.Description,
            AutoMount = entry.AutoMount,
            IsFavorite = entry.IsFavorite,
            IsLastConnection = entry.IsLastConnection,
            CertHash = entry.CertHash
        };
    }

    public static bool ValidateLogin(string? login, string? password)
    {
        // False only when the login is blank but a password is given: ("", "x") fails, while ("",
        // "") and ("a", "") pass.
        return !(string.IsNullOrWhiteSpace(login) && !string.IsNullOrWhiteSpace(password));
    }

    /// <summary>
    /// Validate address - check if given string is IPv4 address or domain
    /// </summary>
    public static bool ValidateAddress(string? address)
    {
        // Null or empty input returns false before the pattern is tried.
        return RegexHelper.IsValidAddress(address);
    }

    public static EEntryNameValidationResult ValidateEntryName(string name)
    {
        // Null, empty and whitespace-only names are all reported as Empty.
        if(string.IsNullOrWhiteSpace(name))
        {
            return EEntryNameValidationResult.Empty;
        }
        else
        {
            return EEntryNameValidationResult.Ok;

        }
    }

    public static EEntryNameValidationResult ValidateEntryName(string? candidateEntryName, HashSet<string> existingEntriesNames)
    {
        // A null candidate is reported as Empty here, so the name is checked against the set only
        // when it has visible characters; the set's own comparer decides what counts as a
        // duplicate.
        switch(ValidateEntryName(candidateEntryName))
        {
            case EEntryNameValidationResult.Ok:
            {
                if(candidateEntryName != null)
                {
                    if(!existingEntriesNames.Contains(candidateEntryName))
                    {
                        return EEntryNameValidationResult.Ok;
                    }
                    else
                    {
                        return EEntryNameValidationResult.Duplicate;
                    }
                }
                else
                {
                    return EEntryNameValidationResult.Ok;
                }
            }
            case EEntryNameValidationResult.Empty:
            {
                return EEntryNameValidationResult.Empty;
            }
            // Any other result of the single-argument check is treated as Empty.
            default:
            {
                return EEntryNameValidationResult.Empty;
            }
        }
    }

    public static ushort? ParsePort(string? port)
    {
        if(string.IsNullOrWhiteSpace(port))
        {
            return null;
        }
        // TryParse rejects non-numbers and values outside 0 to 65535, so "70000" and "-1" give
        // null; "0" parses but fails IsPortValid, and "443" gives 443.
        if(!ushort.TryParse(port, out var convertedPort) || !IsPortValid(convertedPort))
        {
            return null;
        }
        return convertedPort;
    }

    public static bool IsPortValid(string? port) => ParsePort(port) != null;

    /// <summary>
    /// For a ushort the upper bound always holds, so this only rejects 0.
    /// </summary>
    public static bool IsPortValid(ushort port) => port is >= 1 and <= 65535;
}
