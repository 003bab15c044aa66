/*
 * Runs xUnit facts over the point-of-sale platform's shared pieces: staff rights and password
 * hashing, card sign-in, licence and machine identity, signed-token parsers, cloud-admin scoring
 * and messages, module definitions, remote support validation, crash-safe files, owner questions,
 * phone rules, update notices, the job book and the formatting and date helpers. The "Host"
 * collection makes xUnit run these facts one after another. Facts that can change the shared Host
 * data or settings call Host.Reset in a finally block so the next one starts from a clean state.
 * Other facts use their own MemorySettings, in-memory fakes or uniquely named temp files, and
 * delete those files afterwards. The Unsigned and Cmd helpers build tokens that parse but never
 * verify, so each reader's peek path can succeed while every verify path refuses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;
using ZalteRio;
using ZalteRio.Consolidation;
using ZalteRio.Modules;

namespace SolsaTec.Tests
{
    // Rights, cards, the licence refusals, the cloud-admin helpers, modules,
    // support, files, questions, phones, updates, the job book and the shared utilities.
    // Licence parts are exercised only by refusals: no key, signature or token here is valid.
    [Collection("Host")]
    public class PlatformTests
    {
        /// <summary>
        /// A fixed instant at +02:00, so At.UtcDateTime is two hours earlier (08:00 UTC); the link
        /// book and the job stamps take their times from it.
        /// </summary>
        static readonly DateTimeOffset At = new DateTimeOffset(2026, 12, 1, 10, 0, 0, TimeSpan.FromHours(2));
        /// <summary>
        /// An identity translator: each text key comes back unchanged, so the assertions can expect
        /// raw keys such as "job_s_progress" where no word is configured.
        /// </summary>
        static string T(string key) => key;

        // A token shaped like the real ones but signed by nobody: 64 zero bytes as the signature.
        static string Unsigned(string header, string claims) =>
            TrialExtension.B64Url(Encoding.UTF8.GetBytes(header)) + "." + TrialExtension.B64Url(Encoding.UTF8.GetBytes(claims))
            + "." + TrialExtension.B64Url(new byte[64]);

        /// <summary>
        /// Covers the right-string grammar, PBKDF2 hashing, the upgrade of older hashes on a
        /// password change, and a one-off migration that adds a right.
        /// </summary>
        [Fact]
        public void Rights_and_passwords()
        {
            try
            {
                // Rights are a comma list of "+name" grants and "-name" denials over the defaults,
                // and the space after the comma is accepted.
                var cashier = new User { Id = "c1", Perms = "+void, -sell" };
                Assert.True(Perms.Can(cashier, Perms.Void));
                Assert.False(Perms.Can(cashier, Perms.Sell));
                // Drawer is granted although the string never mentions it, so it comes from the
                // defaults; Reports on the next line is neither a default nor granted.
                Assert.True(Perms.Can(cashier, Perms.Drawer));              // a default right
                Assert.False(Perms.Can(cashier, Perms.Reports));
                // The admin role wins over an explicit denial, so "-reports" has no effect on an
                // admin.
                Assert.True(Perms.Can(new User { Role = User.Admin, Perms = "-reports" }, Perms.Reports));
                Assert.False(Perms.Can(null, Perms.Sell));
                // Encode writes only entries that differ from the defaults and drops names it does
                // not know: sell=true matches its default and is left out, void=true becomes
                // "+void", drawer=false becomes "-drawer", and "nope" disappears.
                Assert.Equal("-drawer,+void", Perms.Encode(new Dictionary<string, bool> { { "sell", true }, { "void", true }, { "drawer", false }, { "nope", true } }));

                // Make returns a fresh salt and hash as strings of length 16 and 64, and Verify
                // needs the algorithm name with them.
                PasswordHash.Make("s3cret", out var salt, out var hash);
                Assert.Equal((16, 64), (salt.Length, hash.Length));
                Assert.True(PasswordHash.Verify(PasswordHash.Pbkdf2, salt, hash, "s3cret"));
                Assert.False(PasswordHash.Verify(PasswordHash.Pbkdf2, salt, hash, "S3cret"));   // the mistake: wrong case
                // A password of only spaces produces no hash at all; the hash comes back empty.
                PasswordHash.Make("  ", out _, out var none);
                Assert.Equal("", none);
                // A user with no PwAlgo set, whose hash comes from the older Passwords.Hash, still
                // verifies. Passwords.Set then rehashes with PBKDF2, stores the new algorithm
                // name, and the old password stops matching.
                var legacy = new User { Salt = "ab", Hash = Passwords.Hash("ab", "pw") };
                Assert.True(Passwords.Verify(legacy, "pw"));
                Passwords.Set(legacy, "new");
                Assert.Equal(PasswordHash.Pbkdf2, legacy.PwAlgo);
                Assert.True(Passwords.Verify(legacy, "new"));
                Assert.False(Passwords.Verify(legacy, "pw"));

                // Of the four users, only "r" has reports without money_reports. The admin needs
                // no grant, "n" has no reports, and "m" already holds both, so Migrate changes
                // exactly one user.
                var users = new List<User> {
                    new User { Id = "a", Role = User.Admin }, new User { Id = "r", Perms = "+reports" },
                    new User { Id = "n" }, new User { Id = "m", Perms = "+reports,+money_reports" } };
                var s = new MemorySettings();
                // Migrate returns how many users it changed and writes the done and note flags.
                // The second call changes nobody and returns zero.
                Assert.Equal(1, MoneyRight.Migrate(users, s));
                Assert.Equal("+reports,+money_reports", users[1].Perms);
                Assert.True(s.GetBool(MoneyRight.DoneSetting, false) && s.GetBool(MoneyRight.NoteSetting, false));
                Assert.Equal(0, MoneyRight.Migrate(users, s));
            }
            finally { Host.Reset(); }
        }

        // Also the CloudMap.cs mend: a cloud-only card marker no tap can match.
        [Fact]
        public void Staff_card_sign_in()
        {
            // Cards.Normalize reduces what a card reader types to the card number, and FindUser
            // matches taps only against active users' stored cards.
            try
            {
                // The reader's start and end markers and the dash are removed, and the field after
                // '=' is cut off, leaving the eight digits.
                Assert.Equal("12345678", Cards.Normalize(";1234-5678=99?"));
                // In a "%B" track the number runs up to '^', and spaces inside it are removed.
                Assert.Equal("42424242", Cards.Normalize("%B4242 4242^DOE/JO?"));
                // Leading zeros are kept and everything from '?' on is cut off.
                Assert.Equal("0090478602", Cards.Normalize("0090478602?junk"));
                // Only the last four characters stay visible behind four stars. Blank input gives
                // an empty mask.
                Assert.Equal("****1234", Cards.Mask("ABCD1234"));
                Assert.Equal("", Cards.Mask(" "));
                var mona = new User { Id = "u1", Name = "Mona", Card = "0090478602" };
                var gone = new User { Id = "u2", Card = "5555", Active = false };
                var users = new List<User> { gone, mona };
                // The tapped text is normalized before comparing, so the spaces and '?' around it
                // do not prevent the match.
                Assert.Same(mona, Cards.FindUser(users, " 0090478602? "));
                Assert.Null(Cards.FindUser(users, "5555"));                     // inactive
                Assert.Null(Cards.FindUser(users, "??"));                       // the mistake: an empty read

                // An owner synced from the cloud with a card registered there: the till holds only
                // its hash, so no tap here can find it - and it must not switch the till to cards.
                var owner = CloudMap.UserFromJson(JsonText.Parse("{\"id\":\"o1\",\"role\":\"owner\",\"has_card\":true,\"card_hash\":\"ab12\"}"));
                // The cloud owner has has_card set but no local Card value. FindUser therefore
                // cannot match it, and AnyRegistered stays false until a user with a local card
                // joins.
                Host.Data.Users.Add(owner);
                Assert.Null(Cards.FindUser(Host.Data.Users, "cloud"));
                Assert.False(Cards.AnyRegistered(true));
                // Writing the user back to JSON keeps has_card, so the cloud flag survives a round
                // trip even though the till has no card value.
                Assert.True(JsonText.Bool(CloudMap.UserToJson(owner), "has_card"));
                Host.Data.Users.Add(new User { Id = "u3", Role = User.Admin, Card = "77778888" });
                Assert.True(Cards.AnyRegistered(true));
            }
            finally { Host.Reset(); }
        }

        /// <summary>
        /// Request codes come from a machine fingerprint. Keys and features are checked against
        /// tiers, and the link-request book keeps its states in a TSV file.
        /// </summary>
        [Fact]
        public void Licence_keys_refuse_and_request_codes_derive()
        {
            // The code is "PM-" followed by three groups of four uppercase letters or digits. The
            // same fingerprint always gives the same code, and changing only the machine name
            // gives a different one.
            string code = LicenseKeys.RequestCodeFor("M:TILL|V:1A2B|P:BFEB|B:X1");
            Assert.Matches("^PM-[0-9A-Z]{4}-[0-9A-Z]{4}-[0-9A-Z]{4}$", code);
            Assert.Equal(code, LicenseKeys.RequestCodeFor("M:TILL|V:1A2B|P:BFEB|B:X1"));
            Assert.NotEqual(code, LicenseKeys.RequestCodeFor("M:TILL2|V:1A2B|P:BFEB|B:X1"));
            // A well-shaped key that does not belong to the code is refused. After the refusal the
            // out tier holds Full, and the next assertion checks exactly that.
            Assert.False(LicenseKeys.ValidateKey("ABCD-EFGH-JKMN-PQRS", code, out var tier));
            Assert.Equal(LicenseTier.Full, tier);
            Assert.False(LicenseKeys.ValidateKey("", code, out _));
            Assert.False(LicenseKeys.ValidateKey(null, code, out _));
            Assert.Equal("ABCD10", LicenseKeys.Normalize("abcd-IO"));
            // Each feature needs a minimum tier: returns Bronze, HR Base, tables Advanced. A name
            // that is not in the list, such as "eta", needs Full.
            Assert.Equal((LicenseTier.Bronze, LicenseTier.Base, LicenseTier.Advanced, LicenseTier.Full),
                (LicenseKeys.MinTier("feat_returns"), LicenseKeys.MinTier("feat_hr"), LicenseKeys.MinTier("feat_tabels"), LicenseKeys.MinTier("eta")));
            Assert.True(LicenseKeys.Allows(LicenseTier.Base, "feat_hr"));
            Assert.False(LicenseKeys.Allows(LicenseTier.Bronze, "feat_hr"));

            // A unique file name per run keeps parallel or repeated runs from sharing a book file.
            string path = Path.Combine(Path.GetTempPath(), "link-asked-" + Guid.NewGuid().ToString("N") + ".tsv");
            try
            {
                // Each key moves from asked to dropped to acked, or straight from asked to done.
                // Asking again for a key that is already there adds no second entry.
                var book = new LinkAskedBook(path);
                book.Ask("k1", "key", 1500, At.UtcDateTime);
                book.Ask("k2", "ext", 0, At.UtcDateTime.AddMinutes(1));
                book.Ask("k1", "key", 1500, At.UtcDateTime.AddMinutes(5));      // same ask again: kept once
                Assert.True(book.Drop("k1"));
                // Only a dropped entry can be acked; k2 is still only asked, so Ack refuses it.
                Assert.False(book.Ack("k2"));                                    // the mistake: ack before a drop
                Assert.True(book.Ack("k1"));
                Assert.True(book.Done("k2"));
                // Reopening the same path reads the file back. Both entries come back with their
                // states and the stored amount, so each change must have been written to disk.
                var again = new LinkAskedBook(path);
                Assert.Equal((2, LinkAskedBook.AckedState, LinkAskedBook.DoneState), (again.Count, again.StateOf("k1"), again.StateOf("k2")));
                Assert.Equal(1500, again.InState(LinkAskedBook.AckedState)[0].Amount);
            }
            finally { File.Delete(path); }
        }

        /// <summary>
        /// LicenceCard.Parse returns null and names the first problem it finds. Its check
        /// character, allowed letters and length limits are pinned case by case.
        /// </summary>
        [Fact]
        public void Licence_card_refuses_mistyped_cards()
        {
            LicenceCard.Problem why;
            Assert.Null(LicenceCard.Parse("2222-2222-2222-2222-2223", out why));   // check character should be '2'
            Assert.Equal(LicenceCard.Problem.CheckFailed, why);
            Assert.Null(LicenceCard.Parse("2222-2222-2222-2222-222O", out why));
            Assert.Equal(LicenceCard.Problem.BadCharacter, why);
            // This input counts as too short, not as a bad character.
            Assert.Null(LicenceCard.Parse("٢٢٢٢-2222", out why));
            Assert.Equal(LicenceCard.Problem.TooShort, why);
            // Spaces are accepted as group separators. The extra twenty-first character is what
            // makes this card too long.
            Assert.Null(LicenceCard.Parse("2222 2222 2222 2222 2222 2", out why));
            Assert.Equal(LicenceCard.Problem.TooLong, why);
            // Input made only of separators counts as empty.
            Assert.Null(LicenceCard.Parse(" - ", out why));
            Assert.Equal(LicenceCard.Problem.Empty, why);
            // LooksLikeCard accepts an unfinished card of 18 characters, and Format leaves input
            // too short to group as it is.
            Assert.True(LicenceCard.LooksLikeCard("2222-2222-2222-2222-22"));
            Assert.Equal("ABC", LicenceCard.Format("ABC"));
            Assert.Equal('X', LicenceCard.EditionLetter("bronze"));
            // The serial built for the bronze edition starts with the edition letter and does not
            // parse back as a serial; the next line shows that a "CG-" serial is refused as well.
            Assert.Null(LicenceCard.ParseSerial(LicenceCard.Serial("creekpos", "bronze", 12, 345)));   // "CX-..." is no serial
            Assert.Null(LicenceCard.ParseSerial("CG-12-345"));
        }

        /// <summary>
        /// A fake set of hardware readings for MachineIdentity. Tests edit the fields between
        /// reads, and BoardThrows makes the board reader throw so that a failed read can be
        /// checked.
        /// </summary>
        sealed class Sources : IMachineSources
        {
            public string Name = "TILL-1";
            public Reading Vol = Reading.Of("1A2B-3C4D"), Cpu = Reading.Of("BFEBFBFF000906EA"), Board = Reading.Of("PF2ABCDE"),
                Guid = Reading.Of("{6f1c9a3e-1111-4222-8333-944445555666}"), Uuid = Reading.Of("To Be Filled By O.E.M.");
            public bool BoardThrows;
            public string MachineName() => Name;
            public Reading VolumeSerial() => Vol;
            public Reading ProcessorId() => Cpu;
            public Reading BaseboardSerial() => BoardThrows ? throw new InvalidOperationException("wmi down") : Board;
            public Reading MachineGuid() => Guid;
            public Reading SmbiosUuid() => Uuid;
        }

        /// <summary>
        /// An in-memory install-id store. Save always succeeds, so Resolve can treat the id it
        /// creates as kept.
        /// </summary>
        sealed class InstallIds : IInstallIdStore
        {
            public string Id;
            public string Load() => Id;
            public bool Save(string id) { Id = id; return true; }
        }

        /// <summary>
        /// MachineIdentity.Read collects every reading. Resolve picks the strongest fingerprint
        /// that the readings and any saved binding allow, falling from the full hardware set to the
        /// machine GUID and then to a stored install id.
        /// </summary>
        [Fact]
        public void Machine_identity_and_binding()
        {
            var src = new Sources();
            // When every part reads, the result is the v1 "full" fingerprint built from the
            // machine name, volume, processor and board. The SMBIOS UUID reading does not appear
            // in it.
            var full = MachineIdentity.Resolve(MachineIdentity.Read(src), null, false, null, null);
            Assert.Equal(("v1", "full", "M:TILL-1|V:1A2B-3C4D|P:BFEBFBFF000906EA|B:PF2ABCDE"), (full.Kind, full.Source, full.Fingerprint));
            Assert.Equal(LicenseKeys.RequestCodeFor(full.Fingerprint), full.Code);

            src.BoardThrows = true;                                              // the board read fails
            var read = MachineIdentity.Read(src);
            // A failed reading keeps the exception type and message, and Resolve copies them into
            // Why.
            Assert.Equal("failed(InvalidOperationException: wmi down)", read.Board.ToString());
            // Once the board read fails, Resolve drops to v2 and uses the machine GUID, uppercased
            // and with the braces removed.
            var v2 = MachineIdentity.Resolve(read, null, false, null, null);
            Assert.Equal(("v2", "guid", "V2|G:6F1C9A3E-1111-4222-8333-944445555666"), (v2.Kind, v2.Source, v2.Fingerprint));
            Assert.Contains("board: InvalidOperationException", v2.Why);

            // The binding stores the chosen value with the stamp 42 and survives a text round
            // trip. Resolve then marks the result as coming from the binding.
            var binding = MachineIdentity.BindingFor(v2, read, null, 42);
            var back = IdentityBinding.Parse(binding.ToText());
            Assert.Equal(("6F1C9A3E-1111-4222-8333-944445555666", 42L), (back.Value, back.At));
            Assert.True(MachineIdentity.Resolve(read, back, false, null, null).FromBinding);
            src.Guid = Reading.Of("6f1c9a3e-0000-4222-8333-944445555666");    // another machine's guid
            Assert.False(MachineIdentity.Matches(back, MachineIdentity.Read(src), null));
            // Changing one character of the fingerprint inside the binding text makes Parse return
            // null, so the text carries a check over its contents.
            Assert.Null(IdentityBinding.Parse(binding.ToText().Replace("fp=V2|G:6F", "fp=V2|G:7F")));   // edited fingerprint

            // With this GUID and no volume reading, Resolve creates an install id, saves it in the
            // store and builds the fingerprint from it. Ephemeral stays false because the save
            // succeeded.
            src.Guid = Reading.Of("00000000-0000-0000-0000-000000000000"); src.Vol = Reading.Failed("no disk");
            var ids = new InstallIds();
            var stand = MachineIdentity.Resolve(MachineIdentity.Read(src), null, false, null, ids);
            Assert.Equal(("v2", "install", false), (stand.Kind, stand.Source, stand.Ephemeral));
            Assert.Equal("V2|R:" + ids.Id, stand.Fingerprint);

            // A raw SMBIOS dump: an 8-byte header with the table length (27) at offset 4, then a
            // type 1 structure of length 0x19 at offset 8. Its 16 UUID bytes start at offset 16 of
            // the dump.
            var raw = new byte[8 + 27];
            BitConverter.GetBytes(27).CopyTo(raw, 4);
            raw[8] = 1; raw[9] = 0x19;
            for (int i = 0; i < 16; i++) raw[16 + i] = (byte)i;
            // As SMBIOS lays out the UUID, the first three fields are little-endian: bytes 00 01
            // 02 03 print as 03020100 and 04 05 print as 0504. The last eight bytes print in
            // order.
            Assert.Equal("03020100-0504-0706-0809-0A0B0C0D0E0F", Smbios.SystemUuid(raw));
            // With the structure length cut to 0x18, the parser refuses the type 1 entry and
            // returns null.
            raw[9] = 0x18;                                                       // too short a type 1
            Assert.Null(Smbios.SystemUuid(raw));
        }

        /// <summary>
        /// The master key is configured but only refusals are checked. KeyShaped accepts groups of
        /// up to four letters and digits separated by dashes.
        /// </summary>
        [Fact]
        public void Master_key_refuses()
        {
            Assert.True(MasterKey.Configured);
            Assert.False(MasterKey.Matches("not-the-master-key"));
            Assert.False(MasterKey.MatchesTyped("wrong key 42"));
            Assert.False(MasterKey.Matches("abc"));
            Assert.True(MasterKey.KeyShaped("ABCD-EFGH-JKMN-PQRS"));
            Assert.True(MasterKey.KeyShaped(""));
            // A five-character group, a '$', or 17 characters without dashes each fail the shape
            // check.
            Assert.False(MasterKey.KeyShaped("ABCDE-FGH"));
            Assert.False(MasterKey.KeyShaped("AB$D"));
            Assert.False(MasterKey.KeyShaped("ABCDEFGHJKMNPQRST"));
            // StampApplies refuses in each of the three cases shown: request codes that differ,
            // the kind "key", and the last flag false.
            Assert.False(MasterKey.StampApplies("master", "PM-AAAA-BBBB-CCCC", "PM-AAAA-BBBB-DDDD", true));
            Assert.False(MasterKey.StampApplies("key", "", "PM-AAAA-BBBB-CCCC", true));
            Assert.False(MasterKey.StampApplies("master", "", "PM-AAAA-BBBB-CCCC", false));
        }

        /// <summary>
        /// TrialExtension reads extension codes, request codes and tokens. An unsigned token is
        /// still readable for its id, but it is never applied to the trial end.
        /// </summary>
        [Fact]
        public void Trial_extension_refuses_unsigned_tokens()
        {
            string code = LicenseKeys.RequestCodeFor("M:TILL|V:1|P:2|B:3");
            // An extension code with too few groups, or with a short last group, is refused.
            Assert.Null(TrialExtension.ParseCode("EXT-1234"));
            Assert.Null(TrialExtension.ParseCode("EXT-1234-5678-9"));
            // Lowercase request codes are accepted and come back normalized and without dashes. A
            // code with only two groups is refused.
            Assert.Equal(LicenseKeys.Normalize(code).Replace("-", ""), TrialExtension.ParseRequestCode(code.ToLowerInvariant()));
            Assert.Null(TrialExtension.ParseRequestCode("PM-1234-5678"));

            // A token made from the real signing input plus an unsigned signature, so only the
            // signature check can refuse it.
            string forged = TrialExtension.SigningInput(new TrialExtension.Payload {
                RequestCode = code, ExtensionId = "x1", Days = 30, IssuedAt = "2026-12-01T08:00:00Z", ActivateBy = "2026-12-08" })
                + "." + TrialExtension.B64Url(new byte[64]);
            // LooksLikeToken finds a token inside surrounding text, and CleanToken strips the
            // quote marks pasted around it.
            Assert.True(TrialExtension.LooksLikeToken("copied: " + forged + " ok"));
            Assert.Equal(forged, TrialExtension.CleanToken("«" + forged + "»"));
            Assert.Null(TrialExtension.VerifyFor(forged, code));
            Assert.Equal("x1", TrialExtension.IdOf(forged));                  // read without trusting it
            var own = new DateTime(2026, 12, 15);
            // An application record holds the token and the day it was applied. ExtendedEnd
            // applies only records whose tokens verify, so the trial keeps its own end.
            var rec = TrialExtension.Record(forged, new DateTime(2026, 12, 2));
            Assert.Equal(own, TrialExtension.ExtendedEnd(new[] { rec }, code, own, d => d));
            // Union keeps one record per token, drops entries that do not parse such as "no
            // tilde", and keeps the earlier application day when the same token appears twice.
            var union = TrialExtension.Union(new[] { rec, "no tilde" }, new[] { TrialExtension.Record(forged, new DateTime(2026, 12, 1)) });
            Assert.Single(union);
            Assert.True(TrialExtension.ParseRecord(union[0], out _, out var applied));
            Assert.Equal(new DateTime(2026, 12, 1), applied);                  // the earlier application stays
        }

        /// <summary>
        /// TierGaps reports features that are switched on but need a higher tier. ShopTypeChange
        /// works out which switches a new shop type would turn on or off.
        /// </summary>
        [Fact]
        public void Tier_locks_and_shop_type_change()
        {
            var s = new MemorySettings();
            foreach (var k in new[] { "feat_discounts", "feat_hr", "kitchen_enabled", "feat_tables", "parties_enabled" }) s.Set(k, true);
            s.Set("feat_jobs", "yes-ish");                                       // not a "1": reads off
            // The locked list comes out in a fixed order rather than the order the settings were
            // set. Discounts are allowed on Bronze, so they never appear.
            Assert.Equal(new[] { "kitchen_enabled", "parties_enabled", "feat_tables", "feat_hr" }, TierGaps.LockedInUse(s, LicenseTier.Bronze));
            Assert.Equal(new[] { "kitchen_enabled", "feat_tables" }, TierGaps.LockedInUse(s, LicenseTier.Base));
            Assert.Empty(TierGaps.LockedInUse(s, LicenseTier.Full));
            // The fingerprint is the tier name, a colon and the locked names in sorted order:
            // feat_tables comes before kitchen_enabled. With nothing locked it is empty.
            Assert.Equal("BASE:feat_tables,kitchen_enabled", TierGaps.Fingerprint(LicenseTier.Base, TierGaps.LockedInUse(s, LicenseTier.Base)));
            Assert.Equal("", TierGaps.Fingerprint(LicenseTier.Full, new List<string>()));
            Assert.Equal(LicenseTier.Base, TierGaps.NeededFor("parties_enabled"));

            // A shop-type preset maps setting keys to values. Only "1" counts as on, so feat_hr
            // set to "true" is not turned on.
            var salon = new Dictionary<string, string> { { "feat_tables", "0" }, { "feat_staff", "1" }, { "kitchen_enabled", "0" }, { "feat_hr", "true" } };
            Assert.Equal(new[] { "feat_staff" }, ShopTypeChange.TurnsOn(salon));
            // TurnsOff lists keys the preset sets to "0" that are now on in the settings: kitchen
            // and tables.
            Assert.Equal(new[] { "kitchen_enabled", "feat_tables" }, ShopTypeChange.TurnsOff(salon, s));
            // OthersOn reports switched-on features the preset does not mention. The test expects
            // only feat_hr to be reported when no preset is given.
            Assert.Empty(ShopTypeChange.OthersOn(salon, s));                    // feat_hr is mentioned
            Assert.Equal(new[] { "feat_hr" }, ShopTypeChange.OthersOn(null, s));

            // A service charge is locked for Base only while the feature is on with a non-zero
            // percent; at "0" it is no longer locked.
            s.Set("feat_service", true); s.Set("service_percent", "12");
            Assert.True(TierGaps.ServiceChargeLocked(s, LicenseTier.Base));
            s.Set("service_percent", "0");
            Assert.False(TierGaps.ServiceChargeLocked(s, LicenseTier.Base));
        }

        /// <summary>
        /// Builds an unsigned till command token with the given request code, command, issue time
        /// and nonce.
        /// </summary>
        static string Cmd(string code, string command, string at, string nonce) => Unsigned("{\"alg\":\"ES256\",\"typ\":\"PMC\"}",
            "{\"request_code\":\"" + code + "\",\"command\":\"" + command + "\",\"issued_at\":\"" + at + "\",\"nonce\":\"" + nonce + "\"}");

        /// <summary>
        /// TillCommand.Peek reads a command without checking its signature; Verify, Decide and
        /// Newest act only on verified commands, so every one of them refuses these.
        /// </summary>
        [Fact]
        public void Remote_block_refuses_unsigned_commands()
        {
            string code = LicenseKeys.RequestCodeFor("M:TILL|V:1|P:2|B:3");
            string block = Cmd(code, "block", "2026-12-01T08:00:00Z", "aaaaaaaaaaaaaaaa");
            string unblock = Cmd(code, "unblock", "2026-12-01T09:00:00Z", "bbbbbbbbbbbbbbbb");
            var p = TillCommand.Peek(block);
            // The issue time is read as UTC: "08:00:00Z" becomes 08:00.
            Assert.Equal(("block", new DateTime(2026, 12, 1, 8, 0, 0)), (p.Command, p.IssuedUtc));
            // Peek accepts only known commands, a nonce of the expected shape, and the "PMC" type
            // in the header.
            Assert.Null(TillCommand.Peek(Cmd(code, "wipe", "2026-12-01T08:00:00Z", "aaaaaaaaaaaaaaaa")));
            Assert.Null(TillCommand.Peek(Cmd(code, "block", "2026-12-01T08:00:00Z", "ABC")));     // bad nonce
            Assert.Null(TillCommand.Peek(Unsigned("{\"alg\":\"ES256\",\"typ\":\"PMX\"}", "{}")));
            Assert.Null(TillCommand.Verify(block, TrialExtension.ProductionPublicKeyPem));
            // Decide refuses the unsigned block even though an unblock sits in the stored list,
            // and its out value stays null.
            Assert.Equal(TillCommand.Outcome.Refused, TillCommand.Decide(new[] { unblock }, block, code, out var got));
            Assert.Null(got);
            Assert.Null(TillCommand.Newest(new[] { block, unblock }, code));
            // Union drops junk entries, counts a copy with trailing space as the same token, and
            // returns block before unblock.
            Assert.Equal(new[] { block, unblock }, TillCommand.Union(new[] { unblock, "junk" }, new[] { block, block + " " }));
            // IsNewer compares issue times, and when both have the same second the block command
            // counts as newer.
            Assert.True(TillCommand.IsNewer(TillCommand.Peek(unblock), TillCommand.Peek(block)));
            var sameSecond = TillCommand.Peek(Cmd(code, "unblock", "2026-12-01T08:00:00Z", "ffffffffffffffff"));
            Assert.True(TillCommand.IsNewer(p, sameSecond));                    // a tie goes to block
        }

        /// <summary>
        /// A settings package is bound to its token by a SHA-256 hash. Peek reads the claims, while
        /// VerifyFor and Verify refuse unsigned tokens and malformed keys.
        /// </summary>
        [Fact]
        public void Settings_push_refuses_unsigned_packages()
        {
            string code = LicenseKeys.RequestCodeFor("M:TILL|V:1|P:2|B:3");
            byte[] package = Encoding.UTF8.GetBytes("{\"shop_name\":\"Cafe\"}");
            // Sha256Hex gives lowercase hex, which Peek requires; the same hash in uppercase is
            // refused further down.
            string sha = SettingsCommand.Sha256Hex(package);
            string token = Unsigned("{\"alg\":\"ES256\",\"typ\":\"PMS\"}",
                "{\"request_code\":\"" + code + "\",\"sha256\":\"" + sha + "\",\"issued_at\":\"2026-12-01T08:00:00Z\",\"nonce\":\"0123456789abcdef\"}");
            var p = SettingsCommand.Peek(token);
            string upper = Unsigned("{\"alg\":\"ES256\",\"typ\":\"PMS\"}",
                "{\"request_code\":\"" + code + "\",\"sha256\":\"" + sha.ToUpperInvariant() + "\",\"issued_at\":\"2026-12-01T08:00:00Z\",\"nonce\":\"0123456789abcdef\"}");
            Assert.Equal((code, sha), (p.RequestCode, p.Sha256));
            Assert.Null(SettingsCommand.VerifyFor(token, code));
            Assert.Null(SettingsCommand.Verify(token, "not a key"));
            // Matches hashes the bytes it is given and compares them with the hash in the peeked
            // claims. One changed character fails, and a null peek fails too.
            Assert.False(SettingsCommand.Matches(p, Encoding.UTF8.GetBytes("{\"shop_name\":\"Caf\"}")));
            Assert.False(SettingsCommand.Matches(null, package));
            Assert.Null(SettingsCommand.Peek(upper));   // hash must be lowercase hex
            // IsHex checks the allowed characters and a length between 16 and 64, so the 'g' makes
            // it fail.
            Assert.False(SettingsCommand.IsHex("0123456789abcdeg", 16, 64));
        }

        /// <summary>
        /// ShopRisk scores a shop's facts into coded reasons and a total. RiskMessages fills
        /// language packs, and SignupCampaign cleans campaign tags read at sign-up.
        /// </summary>
        [Fact]
        public void Cloud_admin_risk_messages_and_campaigns()
        {
            var today = new DateTime(2026, 12, 14);
            var trial = new RiskFacts { Name = "Nile Cafe", Status = "trial", TrialUntil = "2026-12-15", Created = today.AddDays(-5), Tills = 0, EmailState = "bounced" };
            var r = ShopRisk.Score(trial, today);
            // Reasons come out highest points first. English joins their phrases with "; " and
            // writes "1 day" in the singular.
            Assert.Equal(new[] { ShopRisk.TrialEnding, ShopRisk.NoTills, ShopRisk.EmailBouncing }, r.Codes());
            Assert.Equal((46, 81), (r.Top.Points, r.Score));                    // 40 + 2*3; + 20 + 15
            Assert.Equal("trial ends in 1 day, no sale yet; no till paired after 5 days; e-mail bouncing", ShopRisk.English(r));
            var shop = new RiskFacts { Status = "active", LastSale = today.AddDays(-10), WeekSales = 0, PriorSales = 4000, PaymentFailed = true, PaymentFailedOn = today.AddDays(-3) };
            var s = ShopRisk.Score(shop, today);
            // A failed payment scores 50 and no sales for ten days scores 28. The sales-drop
            // reason is not added when there are no sales at all.
            Assert.Equal(new[] { ShopRisk.PaymentFailed, ShopRisk.NoSales }, s.Codes());   // no "drop" on top of no sales
            Assert.Equal(50 + 28, s.Score);
            // A flagged shop scores zero even though its trial ends tomorrow, and the spaces
            // around the flag do not stop the match.
            Assert.Equal(0, ShopRisk.Score(new RiskFacts { Flag = " Demo ", Status = "trial", TrialUntil = "2026-12-15" }, today).Score);
            // Compare orders the higher score first, 81 before 78, whatever the names.
            Assert.True(ShopRisk.Compare(r, "b", s, "a") < 0);                 // the higher score first
            // A week of 100 against 1200 before counts as a drop; 200 does not.
            Assert.True(ShopRisk.Dropped(100, 1200) && !ShopRisk.Dropped(200, 1200));
            // A snooze until a later day hides the shop. The converted mark with TrialEnding in
            // its code list leaves it showing, as the next line expects.
            Assert.True(ShopRisk.Hidden(ShopRisk.Snoozed, "2026-12-20", null, r, today));
            Assert.False(ShopRisk.Hidden(ShopRisk.Converted, "", new[] { ShopRisk.TrialEnding }, r, today));

            // A message pack has languages, greeting forms, subjects and messages. {hello} picks
            // the greeting with a name when one is given and the plain one otherwise, and unknown
            // placeholders are left as typed.
            var pack = RiskMessages.Parse("{\"languages\":[\"en\",\"ar\"],\"hello\":{\"en\":{\"name\":\"Hi {name},\",\"none\":\"Hi,\"}},"
                + "\"subject\":{\"en\":\"{shop}: a word\"},\"messages\":{\"trial_ending\":{\"en\":\"{hello} your trial ends in {days} days. {Name} {bogus}\"}}}");
            // "en-GB" falls back to "en", and the given name is trimmed before it is put in.
            Assert.Equal("Hi Mona, your trial ends in 1 days. {Name} {bogus}",
                pack.Message("trial_ending", "en-GB", new Dictionary<string, string> { { "name", " Mona " }, { "days", "1" } }));
            // A language the pack does not have, such as "fr", falls back to English. Without a
            // name the plain greeting "Hi," is used.
            Assert.Equal("Hi, your trial ends in 2 days. {Name} {bogus}", pack.Message("trial_ending", "fr", new Dictionary<string, string> { { "days", "2" } }));
            Assert.Equal("ar", pack.Pick("ar-EG"));
            // Problems lists unknown placeholders and every declared language that lacks a text.
            // Text that is not JSON gives the single problem "no languages".
            var problems = pack.Problems();
            Assert.Contains("messages.trial_ending.en: unknown placeholder {bogus}", problems);
            Assert.Contains("subject.ar missing", problems);
            Assert.Equal(new[] { "no languages" }, RiskMessages.Parse("not json").Problems());

            // Read keeps only known campaign keys, drops values that are blank once trimmed,
            // removes invisible marks and spaces, and cuts values to 200 characters. The tab-only
            // medium and the unknown utm_x are dropped.
            var tags = new Dictionary<string, string> { { "utm_source", "  face\u200Ebook " }, { "utm_medium", "\t" }, { "gclid", new string('g', 250) }, { "utm_x", "y" } };
            var pairs = SignupCampaign.Read(k => tags.TryGetValue(k, out var v) ? v : null);
            Assert.Equal(new[] { "utm_source", "gclid" }, pairs.Select(p => p.Key));
            Assert.Equal(("facebook", 200), (pairs[0].Value, pairs[1].Value.Length));
            // Clean turns line breaks and runs of whitespace into single spaces and removes NUL
            // characters. For a key it does not know it returns an empty string.
            Assert.Equal("a b", SignupCampaign.Clean("utm_term", "a \r\n b\u0000"));
            Assert.Equal("", SignupCampaign.Clean("utm_x", "y"));
        }

        /// <summary>
        /// Each class in the module assembly that implements IModuleSource is created through its
        /// parameterless constructor and asked for its definition. Ids must be unique and
        /// non-empty, and every route must start with "/".
        /// </summary>
        [Fact]
        public void Module_definitions()
        {
            var defs = typeof(ModuleDef).Assembly.GetTypes()
                .Where(t => typeof(IModuleSource).IsAssignableFrom(t) && !t.IsInterface)
                .Select(t => ((IModuleSource)Activator.CreateInstance(t)).Define()).ToList();
            Assert.True(defs.Count >= 29);
            Assert.Equal(defs.Count, defs.Select(d => d.Id).Distinct().Count());
            Assert.All(defs, d => Assert.True(d.Id.Length > 0 && d.Routes.All(r => r.StartsWith("/"))));
            var sales = defs.Single(d => d.Id == "sales");
            Assert.True(sales.IsCore);
            Assert.Contains("reports", sales.PlanKeys);
            // The setting key is "mod_" plus the module id.
            Assert.Equal("mod_sales", sales.SettingKey);
            var proc = new ProcurementModule().Define();
            Assert.Equal(("shop", "business", true), (proc.MinPlan, proc.IncludedFrom, proc.TrialIncluded));
            Assert.Equal(new[] { "procurement" }, proc.EffectiveAddonKeys);
            // Procurement's desktop capabilities map onto licence tiers through MinTier, so its
            // first capability needs Advanced.
            Assert.Equal(new[] { "feat_purchasing", "feat_proc" }, proc.DesktopCaps);
            Assert.Equal(LicenseTier.Advanced, LicenseKeys.MinTier(proc.DesktopCaps[0]));
            Assert.True(proc.OfferedIn(ModuleBrands.MelnoDor));
            Assert.Empty(new StockModule().Define().EffectiveAddonKeys);        // a plan module, no add-on keys
        }

        [Fact]
        public void Remote_support_rules()
        {
            // Each of the first eight bytes becomes a letter, 0 to 'a' up to 7 to 'h', and the
            // ninth byte is ignored. Four bytes are too few and throw.
            string code = SupportRules.SessionCode(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 99 });
            Assert.Equal("abcdefgh", code);
            // Display uppercases the code and puts a dash after the fourth letter. IsSessionCode
            // accepts only the raw form, not the display form.
            Assert.Equal("ABCD-EFGH", SupportRules.Display(code));
            Assert.False(SupportRules.IsSessionCode("ABCD-EFGH"));
            Assert.Throws<ArgumentException>(() => SupportRules.SessionCode(new byte[4]));
            Assert.True(SupportRules.Editable("feat_tables"));
            Assert.False(SupportRules.Editable("smtp_password"));                // not listed, and secret
            Assert.False(SupportRules.Editable("colour"));
            // Secret keys are found by fragments inside the name, so any key containing "pin" is
            // treated as secret.
            Assert.True(SupportRules.IsSecret("shipping_zone"));               // "pin" inside: refused too

            string v;
            // Validate returns an empty string on success and puts the cleaned value in v. On
            // failure it returns an Arabic message that names the field, and copies must lie
            // between 1 and 3.
            Assert.Equal("«عدد النسخ» من 1 لـ 3", SupportRules.Validate(SupportRules.Find("copies"), "5", out v));
            Assert.Equal("", SupportRules.Validate(SupportRules.Find("copies"), " 2 ", out v));
            Assert.Equal("2", v);
            // A comma is read as the decimal mark, and the value is rounded to two places: 14,567
            // becomes 14.57.
            Assert.Equal("", SupportRules.Validate(SupportRules.Find("vat_percent"), "14,567", out v));
            Assert.Equal("14.57", v);
            Assert.Equal("«نسبة الضريبة (%)» لازم رقم", SupportRules.Validate(SupportRules.Find("vat_percent"), "abc", out v));
            Assert.Equal("«عرض ورق الإيصال (مم)» اختيار مش موجود", SupportRules.Validate(SupportRules.Find("paper_mm"), "81", out v));
            Assert.Equal("اسم المحل مينفعش يبقى فاضي", SupportRules.Validate(SupportRules.Find("shop_name"), "  ", out v));
            // A tab in free text is replaced by a space, so the value cannot break the
            // tab-separated log.
            Assert.Equal("", SupportRules.Validate(SupportRules.Find("receipt_footer"), "Thanks\tagain", out v));
            Assert.Equal("Thanks again", v);
            // A switch setting given "yes" is stored as "0", so only the exact accepted form
            // switches it on.
            Assert.Equal("", SupportRules.Validate(SupportRules.Find("feat_returns"), "yes", out v));
            Assert.Equal("0", v);
            // Turning scale barcodes on also turns on decimal quantities. Turning them off brings
            // nothing with it.
            Assert.Equal(new[] { new KeyValuePair<string, string>("feat_decimal_qty", "1") }, SupportRules.SideEffects("feat_scale_barcodes", "1"));
            Assert.Empty(SupportRules.SideEffects("feat_scale_barcodes", "0"));
            // Nine fields joined by tabs. The old value's own tab must be replaced, or the split
            // would give ten parts; the time is written as year-month-day hours:minutes:seconds.
            var line = SupportRules.LogLine(new DateTime(2026, 12, 1, 9, 5, 0), "sup1", code, "setting", "", "", "shop_name", "Old\tName", "Cafe");
            Assert.Equal(9, line.Split('\t').Length);
            Assert.StartsWith("2026-12-01 09:05:00\tsup1\tabcdefgh\tsetting", line);
        }

        // What DataFilesTests leaves out - typos, syntax, keeping what was typed.
        [Fact]
        public void Email_typos_and_syntax()
        {
            // Check suggests a known domain within a small edit distance and lowercases it, while
            // the local part keeps its case. With keepTyped the typed address is accepted.
            var typo = EmailCheck.Check("Mona@GMial.com");
            Assert.Equal((EmailVerdict.Suggest, EmailCheck.SuggestCode, "Mona@gmail.com"), (typo.Verdict, typo.Code, typo.Suggestion));
            Assert.True(EmailCheck.Check("Mona@GMial.com", keepTyped: true).Ok);
            // A missing dot before the top-level domain and a mistyped ending are both repaired in
            // the suggestion.
            Assert.Equal("Mona@hotmail.com", EmailCheck.Check("Mona@hotmailcom").Suggestion);
            Assert.Equal("x@yahoo.com", EmailCheck.Check("x@yahoo.con").Suggestion);
            // A known name under another top-level domain, or a domain not in the list, gets no
            // suggestion.
            Assert.Null(EmailCheck.SuggestDomain("gmail.org"));
            Assert.Null(EmailCheck.SuggestDomain("zoho.com"));
            var bad = EmailCheck.Check("mona at gmail");
            Assert.Equal((EmailVerdict.Error, EmailCheck.Invalid), (bad.Verdict, bad.Code));
            // Normalize removes the mailto: prefix, invisible characters and a trailing dot, and
            // lowercases the domain.
            Assert.Equal("a@b.com", EmailCheck.Normalize("mailto:\u200Ba@B.COM."));
            // Swapping two neighbouring letters costs one edit here, where a plain
            // insert-and-delete count would give two.
            Assert.Equal(1, EmailCheck.Distance("gmial", "gmail"));
        }

        /// <summary>
        /// DurableFiles writes whole files through a ".tmp" copy, repairs torn last lines before
        /// appending, and restores interrupted writes on start.
        /// </summary>
        [Fact]
        public void Crash_safe_files()
        {
            string dir = Path.Combine(Path.GetTempPath(), "durable-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                string doc = Path.Combine(dir, "doc.json");
                // The second write fully replaces the first, and no temp file is left behind.
                DurableFiles.Write(doc, Encoding.UTF8.GetBytes("one"));
                DurableFiles.Write(doc, Encoding.UTF8.GetBytes("two"));
                Assert.Equal("two", File.ReadAllText(doc));
                Assert.False(File.Exists(doc + DurableFiles.TmpSuffix));
                string log = Path.Combine(dir, "log.tsv");
                // The log ends without a line break. Append must start a new line first, or "c\td"
                // would be glued onto "a\tb".
                File.WriteAllText(log, "a\tb");                                  // a torn last line
                DurableFiles.Append(log, "c\td\r\n");
                DurableFiles.Append(log, "e\r\n");
                Assert.Equal(new[] { "a\tb", "c\td", "e" }, DurableFiles.ReadAllLinesShared(log));
                // A non-empty temp file with no target is restored. The empty temp is ignored, and
                // the stale temp beside an existing doc does not replace it.
                File.WriteAllText(Path.Combine(dir, "lost.tsv.tmp"), "saved");   // the target was deleted, then power went
                File.WriteAllText(Path.Combine(dir, "empty.tsv.tmp"), "");
                File.WriteAllText(doc + ".tmp", "stale");
                Assert.Equal(new[] { "lost.tsv" }, DurableFiles.RecoverInterrupted(dir));
                Assert.Equal(("saved", "two"), (File.ReadAllText(Path.Combine(dir, "lost.tsv")), File.ReadAllText(doc)));
                // A directory that does not exist yields an empty list rather than an error.
                Assert.Empty(DurableFiles.RecoverInterrupted(Path.Combine(dir, "none")));
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>
        /// AskParser reads an owner's question into an intent, a period, an optional breakdown and
        /// a language, then works out the From and To days.
        /// </summary>
        [Fact]
        public void Owner_questions_in_seven_languages()
        {
            var ctx = new AskContext { Today = new DateTime(2026, 12, 14) };    // a Monday
            // "yesterday" gives a one-day range on the day before Today, and "by cashier" sets the
            // breakdown.
            var en = AskParser.Parse("How much did we sell yesterday by cashier?", ctx);
            Assert.Equal(("sales", "yesterday", "cashier", "en"), (en.Intent, en.Period, en.Break, en.Lang));
            Assert.Equal((new DateTime(2026, 12, 13), new DateTime(2026, 12, 13)), (en.From, en.To));
            // "last month" covers the whole previous calendar month, from its first day to its
            // last.
            var ar = AskParser.Parse("الربح الشهر اللي فات", ctx);
            Assert.Equal(("profit", "last_month", "ar"), (ar.Intent, ar.Period, ar.Lang));
            Assert.Equal((new DateTime(2026, 11, 1), new DateTime(2026, 11, 30)), (ar.From, ar.To));
            // Each script selects its language, and Urdu is told apart from Arabic although both
            // use Arabic letters.
            Assert.Equal("hi", AskParser.Parse("आज की बिक्री", ctx).Lang);
            Assert.Equal("ur", AskParser.Parse("آج کی سیل", ctx).Lang);
            Assert.Equal("ml", AskParser.Parse("ഇന്നത്തെ വിൽപ്പന", ctx).Lang);
            Assert.Equal("bn", AskParser.Parse("আজকের বিক্রি", ctx).Lang);
            // Arabic typed in Latin letters and digits is still detected as Arabic and flagged
            // Latin.
            var latin = AskParser.Parse("kam bi3na el naharda", ctx);
            Assert.Equal(("ar", true), (latin.Lang, latin.Latin));
            // "last 7 days" becomes period n7, starting six days before Today so that Today is the
            // seventh day.
            var n7 = AskParser.Parse("top products last 7 days", ctx);
            Assert.Equal(("top", "n7", new DateTime(2026, 12, 8)), (n7.Intent, n7.Period, n7.From));
            Assert.Equal("help", AskParser.Parse("", ctx).Intent);               // the mistake: nothing asked
            // A day count this large is refused.
            Assert.False(AskParser.Days("n999", ctx.Today, out _, out _));
            // Code writes a one-letter locale tag, '~', and the fields joined by "||".
            // AskLocaleTag.Split turns the tag back into a locale and returns the rest.
            Assert.Equal("e~sales||yesterday||", new AskQuery { Intent = "sales", Period = "yesterday", Locale = "en" }.Code());
            Assert.Equal("ar-EG", AskLocaleTag.Split("g~low||||", out var rest));
            Assert.Equal("low||||", rest);

            Assert.Equal(GroupAsk.Budget, GroupAsk.Parse("are we behind budget?", ctx.Today).Intent);
            // Today is a Monday, so the week starting on it makes From and To both Today.
            var g = GroupAsk.Parse("profit this week", ctx.Today);
            Assert.Equal((GroupAsk.Profit, "week", ctx.Today, ctx.Today), (g.Intent, g.Period, g.From, g.To));
            // A question with no period defaults to today, and a request that is not a question
            // gives Help.
            var noPeriod = GroupAsk.Parse("what did we sell", ctx.Today);
            Assert.Equal((GroupAsk.Sales, "today"), (noPeriod.Intent, noPeriod.Period));
            Assert.Equal(GroupAsk.Help, GroupAsk.Parse("open the drawer", ctx.Today).Intent);

            // For a right-to-left locale, each non-empty paragraph gets a right-to-left mark. The
            // Latin run "Cola 500" is wrapped in first-strong isolate and pop marks, while the web
            // address line only gets the paragraph mark.
            string rtl = AskBidi.Apply("المبيعات Cola 500\n\nwww.x.com/a", "ar-EG");
            Assert.Equal("\u200Fالمبيعات \u2068Cola 500\u2069\n\n\u200Fwww.x.com/a", rtl);
            // Apply skips text it has already marked, a left-to-right locale is untouched, and
            // Strip removes every mark again.
            Assert.Equal(rtl, AskBidi.Apply(rtl, "ar"));                         // twice changes nothing
            Assert.Equal("Cola", AskBidi.Apply("Cola", "en"));
            Assert.Equal("المبيعات Cola 500\n\nwww.x.com/a", AskBidi.Strip(rtl));
        }

        /// <summary>
        /// PhoneRules turns numbers into the local form or the international form used in links. It
        /// uses the Egyptian rules of the default country, and the last assertion switches the
        /// country through the settings.
        /// </summary>
        [Fact]
        public void Phone_numbers()
        {
            try
            {
                // The +20 prefix and Arabic-Indic digits both end up in the eleven-digit local
                // form.
                Assert.Equal("01012345678", PhoneRules.Local("+20 101 234 5678"));
                Assert.Equal("01012345678", PhoneRules.Local("٠١٠١٢٣٤٥٦٧٨"));
                // Ten digits get a leading zero. A number too short to repair becomes empty.
                Assert.Equal("01012345678", PhoneRules.LocalOrEmpty("1012345678"));
                Assert.Equal("", PhoneRules.LocalOrEmpty("12345"));
                Assert.Equal("01012345678", PhoneRules.ValidLocal("+201012345678"));
                // Landlines are valid too: spaces are removed and the 02 area code is kept.
                Assert.Equal("0227350000", PhoneRules.ValidLocal("02 2735 0000"));
                Assert.Null(PhoneRules.ValidLocal("01912345678"));               // the mistake: no such mobile range
                // International drops the local leading zero, or an existing 00, and puts the
                // country code in front.
                Assert.Equal("201012345678", PhoneRules.International("0101 234 5678"));
                Assert.Equal("201012345678", PhoneRules.International("00201012345678"));
                Assert.Equal("20227350000", PhoneRules.International("0227350000"));
                // The text is percent-encoded as UTF-8, so the tick mark becomes %E2%9C%93 and
                // spaces become %20.
                Assert.Equal("https://wa.me/201012345678?text=Ready%20%E2%9C%93", PhoneRules.WhatsAppLink("01012345678", "Ready ✓"));
                // A sample contact or an invalid number gives no link at all.
                Assert.Equal("", PhoneRules.WhatsAppLink("01000011201", "hi"));  // a sample contact
                Assert.Equal("", PhoneRules.WhatsAppLink("123", null));
                Host.Settings.Set("country", "AE");
                Assert.Equal(CountryPacks.Of("AE").PhoneCountryCode, Host.Country.PhoneCountryCode);
            }
            finally { Host.Reset(); }
        }

        /// <summary>
        /// UpdateSchedule decides when to check for a release and when to show a found one. Checks
        /// run hourly while online, and the notice waits for a manager with an empty cart.
        /// </summary>
        [Fact]
        public void Update_notice()
        {
            var now = new DateTime(2026, 12, 14, 10, 0, 0);
            var u = new UpdateSchedule();
            Assert.True(u.CheckDue(now, true));
            Assert.False(u.CheckDue(now, false));
            u.Checked(now);
            // Fifty-nine minutes after a check, no new check is due; at sixty it is. A time
            // earlier than the last check also counts as due.
            Assert.False(u.CheckDue(now.AddMinutes(59), true));
            Assert.True(u.CheckDue(now.AddMinutes(60), true));
            Assert.True(u.CheckDue(now.AddMinutes(-5), true));                   // the clock went back
            var at = new UpdateSchedule.Context { Manager = true };
            Assert.False(u.ShouldShow(now, at));                                 // nothing found yet
            u.Found(" 2.6 ");
            // The notice needs a found version, a manager, and an empty cart. The shared Context
            // leaves CartEmpty at its default, and that default lets the notice show.
            Assert.False(u.ShouldShow(now, new UpdateSchedule.Context { Manager = true, CartEmpty = false }));
            Assert.False(u.ShouldShow(now, new UpdateSchedule.Context { Manager = false }));
            Assert.True(u.ShouldShow(now, at));
            // After Shown the same version stays hidden. Later snoozes it for four hours: at three
            // it is still hidden, at four it shows.
            u.Shown();
            Assert.False(u.ShouldShow(now, at));
            u.Later(now);
            Assert.False(u.ShouldShow(now.AddHours(3), at));
            Assert.True(u.ShouldShow(now.AddHours(4), at));
            u.Found("2.7");                                                      // a newer one beats the snooze
            Assert.True(u.ShouldShow(now.AddHours(1), at));
            // With blank notes, the short format is used with the version alone.
            Assert.Equal("v2.7", UpdateSchedule.NoticeText("v{0}: {1}", "v{0}", "2.7", " ", null));
            Assert.Equal(("2.5", "1.2.3", "0.0", "3.0.0.1"), (ReleaseVersion.Name(new Version(2, 5, 0, 0)), ReleaseVersion.Name(new Version(1, 2, 3)),
                ReleaseVersion.Name(null), ReleaseVersion.Name(new Version(3, 0, 0, 1))));
            Assert.Matches(@"^\d+\.\d+", ReleaseVersion.Current);
        }

        /// <summary>
        /// Builds a job stamped at At, numbered "J" plus the id's digits padded to four ("j1" gives
        /// "J0001"). Each line uses its product id as its name, with quantity in thousandths and
        /// price in minor units.
        /// </summary>
        static Job NewJob(string id, string tpl, string name, string phone, params (string pid, long qty, long price)[] lines)
        {
            var j = new Job { Id = id, Template = tpl, Name = name, Phone = phone, At = Stamps.Iso(At), Number = "J" + id.Substring(1).PadLeft(4, '0') };
            foreach (var l in lines) j.Lines.Add(new JobLine { Pid = l.pid, Name = l.pid, Qty = l.qty, Price = l.price });
            return j;
        }

        [Fact]
        public void Job_book_records()
        {
            // 3000 means three pieces at 15.00 each.
            var a = NewJob("j1", "laundry", "Mona Aly", "0101 234 5678", ("shirt", 3000, 1500));
            var b = NewJob("j2", "tailoring", "Omar Said", "01098765432", ("kandura", 1000, 25000));
            var col = new JobCollection { Receipt = "#41", Key = "k1", At = Stamps.Iso(At.AddDays(1)), Total = 4500 };
            col.Lines[0] = 3000;
            var m = new MeasureSet { Id = "m1", Name = "kandura", At = "2026-12-01T10:00" };
            m.Values.Add(new KeyValuePair<string, string>("chest", "92"));
            var m2 = new MeasureSet { Id = "m2", Name = "shirt", At = "2026-12-05T10:00" };
            // Renaming the job object after it was built changes only the line written from it
            // later.
            a.Name = "Mona A.";                                                  // the later line wins
            // A file with a byte-order mark, broken JSON, a blank line, two versions of j1, a
            // collection written twice, a void, two measure sets and a job with an empty id.
            var lines = new[] {
                "\uFEFF" + JobFile.JobLine(NewJob("j1", "laundry", "Mona Aly", "01012345678", ("shirt", 3000, 1500))),
                JobFile.JobLine(b), "{not json", "", JobFile.JobLine(a),
                JobFile.CollectionLine("j1", col), JobFile.CollectionLine("j1", col),
                JobFile.VoidLine("j1", "#41", Stamps.Iso(At.AddDays(2)), "mgr"),
                JobFile.MeasureLine("c7", m), JobFile.MeasureLine("c7", m2),
                "{\"rec\":\"job\",\"id\":\"\",\"at\":\"x\"}" };
            // JobFile lines end in "\r\n", so splitting on it leaves empty pieces, which Parse
            // skips along with the broken lines and the empty-id job.
            var book = JobFile.Parse(lines.SelectMany(l => l.Split(new[] { "\r\n" }, StringSplitOptions.None)));
            Assert.Equal(new[] { "j1", "j2" }, book.Jobs.Select(j => j.Id));
            // The later job line replaces the earlier one with the same id.
            Assert.Equal("Mona A.", book.Find("j1").Name);
            var cols = book.CollectionsOf("j1");
            // The repeated collection line counts once, and the void line marks it void.
            // CollectedBy therefore no longer finds the receipt.
            Assert.True(cols.Count == 1 && cols[0].Void);
            Assert.Null(book.CollectedBy("#41", out _));
            // Measures come newest first, and Line prints a name, a value and "cm".
            Assert.Equal(new[] { "m2", "m1" }, book.MeasuresOf("c7").Select(x => x.Id));
            Assert.Equal("chest 92 cm", book.MeasuresOf("c7")[1].Line(null));
            // HighestSeq reads the largest number in the "J" series: J0001 and J0002 give 2.
            Assert.Equal(2, book.HighestSeq("J"));
            // Search finds a job number with a piece suffix, phone digits written with spaces, and
            // a name fragment in lowercase. Four digits are too few to count as a phone search.
            Assert.Equal(new[] { "j2" }, book.Search("J2/1").Select(j => j.Id));
            Assert.Equal(new[] { "j1" }, book.Search("234 5678").Select(j => j.Id));
            Assert.Equal(new[] { "j2" }, book.Search("omar").Select(j => j.Id));
            Assert.Empty(book.Search("5678"));                                   // too few digits for a phone

            // Raw settings: the repair template, a step list, status names with one unknown entry,
            // an oversized express percent, and a garment list with one entry that has no name.
            var cfg = new Dictionary<string, string> { { "feat_jobs", "1" }, { "job_template", "repair" }, { "job_steps", "parts|received" },
                { "job_names", "ready=Done!|bogus=x" }, { "job_express_pct", "999" }, { "job_garments", "kandura:length,chest;:x" } };
            var s = JobSettings.Read(k => cfg.TryGetValue(k, out var v) ? v : null);
            // The flow comes from the repair template. ToSettings still writes the step setting
            // back as "parts".
            Assert.Equal(new[] { "received", "approval", "progress", "ready" }, s.Flow);
            // The express percent is capped at 300 and repair gets 30 warranty days. The custom
            // name replaces "ready", and other statuses fall back to their "job_s_" key.
            Assert.Equal((300, 30, "Done!"), (s.ExpressPct, s.WarrantyDays, s.StatusName("ready", T)));
            Assert.Equal("job_s_progress", s.StatusName("progress", T));
            // The garment entry without a name is dropped when garments are read. An unknown
            // template falls back to "generic".
            Assert.Equal("kandura:length,chest", JobSettings.JoinGarments(s.Garments));
            Assert.Equal(s.ToSettings()["job_steps"], "parts");
            Assert.Equal("generic", JobTemplate.Of("spaceship").Code);
        }

        /// <summary>
        /// A repair job goes through estimate, approval, parts, ready, collection and closing. Then
        /// come due dates, job numbers, express pricing and the period report.
        /// </summary>
        [Fact]
        public void Job_workflow_and_money()
        {
            var s = JobSettings.Read(k => k == "job_template" ? "repair" : null);
            var j = NewJob("j5", "repair", "Sara Nabil", "01012345678");
            j.Deposit = 5000;
            // Check returns the first problem found or an empty string. A repair may have no
            // lines, but the other jobs need a valid phone, at least one line and a positive
            // quantity.
            Assert.Equal("", JobRules.Check(j, s));                              // a repair may start with no lines
            Assert.Equal(JobRules.ErrPhone, JobRules.Check(NewJob("j6", "generic", "X", "123", ("p", 1000, 1)), s));
            Assert.Equal(JobRules.ErrLines, JobRules.Check(NewJob("j6", "generic", "X", "01012345678"), s));
            Assert.Equal(JobRules.ErrQty, JobRules.Check(NewJob("j6", "generic", "X", "01012345678", ("p", 0, 1)), s));
            var bad = NewJob("j6", "generic", "X", "01012345678", ("p", 1000, 1)); bad.Email = "x@y"; bad.Due = "tomorrow";
            // "tomorrow" is not a date the due check can read.
            Assert.Equal(JobRules.ErrDue, JobRules.Check(bad, s));

            // JobState.Of takes the job, its collections, a line index (-1 here), a VAT percent
            // and a flag, and works out totals, deposit and balance.
            var st = JobState.Of(j, null, -1, 0, false);
            Assert.Equal("", JobRules.CanMove(st, "progress", s));              // no estimate asked for yet
            Assert.Equal(JobRules.ErrNoEstimate, JobRules.Estimate(j, 0, At, "t1", s));
            // An estimate of 200.00 moves the job to approval with approval pending. After that,
            // progress is blocked until the customer approves.
            Assert.Equal("", JobRules.Estimate(j, 20000, At, "t1", s));
            Assert.Equal(("approval", "pending"), (j.Status, j.Approval));
            Assert.Equal(JobRules.ErrNeedsApproval, JobRules.CanMove(JobState.Of(j, null, -1, 0, false), "progress", s));
            Assert.Equal("", JobRules.Approve(j, true, At.AddHours(1), "t1", "ok by phone", s));
            Assert.Equal("progress", j.Status);
            // A job becomes collected only through a sale, and "fitting" is not a step in the
            // repair flow.
            Assert.Equal(JobRules.ErrUseSale, JobRules.CanMove(JobState.Of(j, null, -1, 0, false), "collected", s));
            Assert.Equal(JobRules.ErrStep, JobRules.CanMove(JobState.Of(j, null, -1, 0, false), "fitting", s));
            j.Lines.Add(new JobLine { Pid = "screen", Name = "Screen", Kind = JobLine.Part, Qty = 1000, Price = 15000 });
            // Labour of 1.5 at 33.33 is 49.995, which rounds to 50.00. The part is 1 at 150.00.
            j.Lines.Add(new JobLine { Pid = "fix", Name = "Labour", Kind = JobLine.Labour, Qty = 1500, Price = 3333 });
            JobRules.Move(j, "ready", At.AddDays(1), "t1", "R3", "");
            // The revision counts the estimate, the approval and the move to ready, on top of the
            // starting revision.
            Assert.Equal(("R3", 4), (j.Rack, j.Rev));                      // estimate, approve, ready

            st = JobState.Of(j, null, -1, 14m, true);
            Assert.Equal(17100 + 5700, st.Total);                                // (150.00 + 50.00 (49.995)) + 14%
            // The whole deposit of 50.00 is still unused, leaving 228.00 minus 50.00 = 178.00 to
            // pay.
            Assert.Equal((5000, 17800), (st.DepositLeft, st.Balance));
            // Collecting only part of a repair is refused. The full plan uses the whole deposit
            // and collects everything.
            var part = JobRules.Plan(st, new Dictionary<int, long> { { 0, 1000 } });
            Assert.Equal(JobRules.ErrPartRepair, part.Error);                    // a repair leaves whole
            var plan = JobRules.Plan(st, null);
            Assert.Equal((22800L, 5000L, 17800L, true), (plan.Total, plan.DepositUse, plan.Pay, plan.All));
            var c = new JobCollection { Receipt = "#9", At = Stamps.Iso(At.AddDays(2)), Total = plan.Total, Deposit = plan.DepositUse };
            foreach (var kv in plan.Picks) c.Lines[kv.Key] = kv.Value;
            // The same collection passed twice counts once, so nothing is left to pay and
            // everything is collected.
            var after = JobState.Of(j, new[] { c, c }, -1, 14m, true);
            Assert.Equal((0L, 0L, 0L, true), (after.LeftTotal, after.DepositLeft, after.Balance, after.AllCollected));
            // AfterCollect closes the job, and a closed job refuses any new estimate.
            JobRules.AfterCollect(j, after, At.AddDays(2), "t1");
            Assert.Equal("collected", j.Status);
            Assert.Equal(JobRules.ErrClosed, JobRules.Estimate(j, 100, At, "t1", s));

            var late = NewJob("j7", "generic", "Ali", "01012345678", ("p", 1000, 100));
            late.Due = "2026-12-02T18:00";
            // Overdue once the due time has passed. Cancelling clears overdue and keeps the
            // reason.
            Assert.True(JobRules.Overdue(late, new DateTime(2026, 12, 3)));
            JobRules.Cancel(late, At.AddDays(3), "mgr", "no show");
            Assert.False(JobRules.Overdue(late, new DateTime(2026, 12, 3)));
            Assert.Equal(("cancelled", "no show"), (late.Status, late.CancelWhy));

            // Format pads the sequence to four digits. A till series adds the till number and a
            // dash, and an empty series falls back to "J" with no padding needed for five digits.
            Assert.Equal(("J0007", "J3-0012", "J12345"), (JobNumbers.Format("J", 7), JobNumbers.Format(JobNumbers.TillSeries(3), 12), JobNumbers.Format("", 12345)));
            Assert.True(JobNumbers.TryParse("j3-0012", out var ser, out var seq) && ser == "J3" && seq == 12);
            Assert.False(JobNumbers.TryParse("J-5", out _, out _));
            // FromPiece drops the piece suffix and pads again: "J01/2" becomes "J0001". A link
            // whose last part is too short gives no token.
            Assert.Equal("J0001", JobNumbers.FromPiece("J01/2"));
            Assert.Equal("", JobNumbers.TokenOf("http://shop:8080/job/short"));
            // 25 percent of 250 is 62.5; the result 313 shows it was rounded up.
            Assert.Equal(313, JobMath.ExpressPrice(250, 25));
            // With zero days, the default due time is two hours after 19:00 on the same day.
            Assert.Equal(new DateTime(2026, 12, 14, 21, 0, 0), JobRules.DefaultDue(new DateTime(2026, 12, 14, 19, 0, 0), 0));

            // Both jobs fall inside the report window. One was made ready and collected, the other
            // cancelled, so none stays open.
            var rep = JobReport.Of(new[] { JobState.Of(j, new[] { c }, -1, 14m, true), JobState.Of(late, null, -1, 0, false) },
                new DateTime(2026, 12, 1), new DateTime(2026, 12, 31), At.AddDays(5));
            Assert.Equal((2, 1, 1, 1, 0), (rep.Received, rep.Ready, rep.Collected, rep.Cancelled, rep.Open));
            // Received value is 228.00 plus the cancelled job's 1.00, and collected value is
            // 228.00. The 24 turnaround hours match the one day from receipt to ready.
            Assert.Equal((22900L, 22800L, 24.0), (rep.ReceivedValue, rep.CollectedValue, rep.TurnaroundHours));
        }

        /// <summary>
        /// JobText builds the printed ticket, the ready message, the public tracking JSON and the
        /// list section from one job state.
        /// </summary>
        [Fact]
        public void Job_ticket_and_messages()
        {
            // Blank lines in the terms are dropped, so the footer holds two lines of terms.
            var s = JobSettings.Read(k => k == "job_terms" ? "Keep this ticket\r\n\r\nNo refunds" : null);
            var j = NewJob("j8", "generic", "Mona Aly", "01012345678", ("shirt", 2000, 1250), ("coat", 1000, 4000));
            // With no final number, the provisional one is printed, the ticket is marked
            // provisional, and the footer gets an explanatory line.
            j.Deposit = 1000; j.Due = "2026-12-03T18:00"; j.Prov = "P-1"; j.Number = "";
            var st = JobState.Of(j, null, -1, 0, false);
            var shop = new JobTicketShop { Name = "Clean Co", Currency = "EGP", TrackUrl = "https://t.example/job/abc" };
            Func<string, string> en = L.For("en").T;                        // the words a caller hands in
            var m = JobText.Ticket(st, s, shop, en, false);
            Assert.Equal(("P-1", true, "Job ticket"), (m.Number, m.Provisional, m.Header.Title));
            // Without the full-details flag, only the first name shows and the phone is masked to
            // its last four digits; with it, the full name appears.
            Assert.Equal(("Mona", "…5678"), (m.Find("customer").Value, m.Find("phone").Value));
            Assert.Equal("2026-12-03 18:00", m.Find("due").Value);
            // Two pieces at 12.50 show as "2" and "25.00". The total of 65.00 is 25.00 plus 40.00,
            // and 10.00 of deposit leaves 55.00.
            Assert.Equal(new[] { "2", "25.00" }, new[] { m.Lines[0].Qty, m.Lines[0].Total });
            Assert.Equal(("65.00", "10.00", "55.00"), (m.Find("total").Value, m.Find("deposit").Value, m.Find("balance").Value));
            Assert.Equal(new[] { "Keep this ticket", "No refunds", "Provisional number: the final job number follows once the till is back online" }, m.Footer.Lines);
            Assert.Equal("Mona Aly", JobText.Ticket(st, s, shop, T, true).Find("customer").Value);

            Assert.Equal("Hello Mona, your order P-1 is ready to collect at Clean Co. Balance to pay: 55.00\nTrack it here: https://t.example/job/abc",
                JobText.ReadyMessage(st, "Clean Co", shop.TrackUrl, en));
            // Custom words fill the ready text by position and add the balance sentence. Without a
            // tracking address no link line follows.
            Func<string, string> words = k => k == "job_msg_ready" ? "Hi {0}, {1} is ready at {2}." : k == "job_msg_balance" ? "Due: {0}" : k;
            Assert.Equal("Hi Mona, P-1 is ready at Clean Co. Due: 55.00", JobText.ReadyMessage(st, "Clean Co", null, words));
            // F returns the template unchanged when fewer fills are given than it has
            // placeholders.
            Assert.Equal("Hi {0} {1} {2} {3}", JobText.F(k => "Hi {0} {1} {2} {3}", "x", "a"));   // the mistake: too few fills
            Assert.Equal("https://wa.me/201012345678?text=Hi", JobText.WhatsAppLink(j.Phone, "Hi", CountryPacks.Default));
            Assert.Equal("", JobText.WhatsAppLink("01000011201", "Hi", CountryPacks.Default));

            // The public JSON holds amounts in minor units, three pieces in total (2 plus 1) and
            // four steps, and leaves out the phone.
            var pub = JobText.PublicJson(st, s, T);
            Assert.Equal(("P-1", "received", 6500L, 5500L, 3L), (JsonText.Str(pub, "number"), JsonText.Str(pub, "status"), JsonText.Long(pub, "total"), JsonText.Long(pub, "balance"), JsonText.Long(pub, "pieces")));
            Assert.Equal(4, JsonText.Arr(pub, "steps").Count);             // received, progress, ready + collected
            Assert.False(JsonText.Has(pub, "phone"));

            // The list shows an overdue job's status with "(overdue)". The total row holds the
            // money columns from the eighth column on.
            var list = JobText.ListSection(new[] { st }, s, en, d => d.ToString("yyyy-MM-dd"), At.AddDays(5));
            Assert.Equal("Received (overdue)", list.Rows[0][4]);
            Assert.Equal(new object[] { 65.00m, 10.00m, 55.00m }, list.TotalRow.Skip(7));
        }

        /// <summary>
        /// Formatting and parsing of money, quantities and dates, minor-unit rounding, ordered ids,
        /// shop-local days, report ranges, help links, JSON quoting, chart scales and
        /// sample-contact checks.
        /// </summary>
        [Fact]
        public void Shared_utilities()
        {
            try
            {
                // Money always shows two decimals. Quantities drop trailing zeros and can carry a
                // unit after a space.
                Assert.Equal(("12.50", "1.25", "3", "2 kg"), (Fmt.Money(12.5m), Fmt.Qty(1.250m), Fmt.Qty(3.000m), Fmt.Qty(2m, "kg")));
                // Both separator orders are read, Arabic-Indic digits with the Arabic decimal mark
                // are read too, and unreadable text returns the fallback given.
                Assert.Equal((1234.5m, 1234.5m, 12.5m, 7m), (Fmt.ParseMoney("1.234,5", 0), Fmt.ParseMoney("1,234.5", 0), Fmt.ParseMoney("١٢٫٥", 0), Fmt.ParseMoney("abc", 7)));
                // A comma followed by exactly three digits is read as a thousands separator.
                Assert.Equal(1250m, Fmt.ParseMoney("1,250", 0));
                // Dates are read day first, so "5/3/2026" is the fifth of March. Text that is not
                // a date gives MinValue.
                Assert.Equal(new DateTime(2026, 3, 5), Fmt.ParseDate("5/3/2026"));
                Assert.Equal(DateTime.MinValue, Fmt.ParseDate("March"));
                Host.Settings.Set("currency", "EGP");
                Assert.Equal("9.99 EGP", Fmt.MoneyCur(9.99m));

                // Halves round away from zero: 1.005 becomes 101 minor units and 2.345 becomes
                // 2.35. Thousandths and percent hundredths are scaled the same way.
                Assert.Equal((101L, 2.35m, 1.25m, 1235L, 1250L), (Money.ToMinor(1.005m), Money.Round(2.345m), Money.FromMinor(125), Money.ToThousandths(1.2345m), Money.ToPctHundredths(12.5m)));

                var t = new DateTime(2026, 12, 14, 8, 30, 0, DateTimeKind.Utc);
                // Two ids made at the same instant still sort in creation order. An id of another
                // shape gives MinValue as its time.
                string a = Ids.New(t), b = Ids.New(t);
                Assert.True(Ids.IsNew(a) && string.CompareOrdinal(a, b) < 0);
                Assert.True(Ids.TimeOf(a) >= t);   // ids keep rising across the process: another test may have made a later one
                Assert.Equal(DateTime.MinValue, Ids.TimeOf("2026/0001"));

                var cairo = ShopClock.Zone("Africa/Cairo");
                var late = new DateTimeOffset(2026, 12, 13, 23, 30, 0, TimeSpan.Zero);
                // 23:30 UTC is already the next day in Cairo, so the shop's day key moves forward
                // while LocalDay reads the offset's own clock.
                Assert.Equal("2026-12-14", ShopClock.DayKey(late, cairo));
                Assert.Equal(("2026-12", "2026-12-13", 23), (LocalDay.Month(late), LocalDay.Day(late), LocalDay.Hour(late)));
                // The week start here is Saturday. Utc13 writes Unix milliseconds as 13
                // zero-padded digits.
                Assert.Equal(new DateTime(2026, 12, 12), LocalDay.WeekStart(new DateTime(2026, 12, 14)));   // Egypt: Saturday first
                Assert.Equal("0000000001000", LocalDay.Utc13(DateTimeOffset.FromUnixTimeMilliseconds(1000)));

                // Now is just after midnight on a Monday in Cairo, and weeks start on Monday, so
                // "this_week" so far is one day.
                var week = ReportRanges.Parse("this_week", null, null, null, null, cairo, late, 30, 366, null, DayOfWeek.Monday);
                Assert.Equal((new DateTime(2026, 12, 14), 1), (week.FirstDay, week.Days));
                // Dates given in the wrong order are swapped, giving ten days counted inclusively.
                var days = ReportRanges.Parse("", "2026-12-10", "2026-12-01", null, null, TimeZoneInfo.Utc, late, 30, 366, null, DayOfWeek.Monday);
                Assert.Equal((new DateTime(2026, 12, 1), 10), (days.FirstDay, days.Days));   // given backwards: swapped
                // On the same day a later from time is not swapped; it fails with range_order on
                // "to". An unknown range name fails with range_invalid.
                var err = Assert.Throws<ReportRangeError>(() => ReportRanges.Parse("", "2026-12-10T10:00", "2026-12-10T09:00", null, null, TimeZoneInfo.Utc, late, 30, 366, null, DayOfWeek.Monday));
                Assert.Equal(("range_order", "to"), (err.Code, err.Field));
                Assert.Equal("range_invalid", Assert.Throws<ReportRangeError>(() => ReportRanges.Parse("fortnight", null, null, null, null, null, late, 30, 366, null, DayOfWeek.Monday)).Code);
                // 01:30 happens twice in London on 25 Oct 2026; "+01:00" sent unescaped in a URL arrives as " 01:00".
                var london = TimeZoneInfo.FindSystemTimeZoneById("Europe/London");
                // 01:30 in London during the autumn change is ambiguous. The offset arrives with a
                // space where the plus was and is read as +01:00, which gives 00:30 UTC.
                var twice = ReportRanges.Parse("", "2026-10-25T01:30", "2026-10-25T03:00", " 01:00", null, london, late, 30, 366, null, DayOfWeek.Monday);
                Assert.Equal(new DateTimeOffset(2026, 10, 25, 0, 30, 0, TimeSpan.Zero), twice.FromUtc);
                // An offset that fits neither reading fails, and the error lists the two valid
                // offsets.
                Assert.Equal(new[] { "+01:00", "+00:00" }, Assert.Throws<ReportRangeError>(() => ReportRanges.Parse("", "2026-10-25T01:30", "", "+05:00", null, london, late, 30, 366, null, DayOfWeek.Monday)).Offsets);
                Assert.Equal("-05:30", ReportRanges.OffsetText(TimeSpan.FromMinutes(-330)));

                // An import error's key becomes an anchor on the help page. Other exceptions and
                // an empty key have no link.
                Assert.Equal("https://vendor.example/help/errors/#imp_bad_row", ErrorHelp.UrlOf(new ImpFileException("imp_bad_row")));
                Assert.Null(ErrorHelp.UrlOf(new InvalidOperationException("x")));
                Assert.Null(ErrorHelp.UrlOfKey(""));
                Assert.Equal(("اسم المحل", "شكراً لزيارتكم"), (FreshShop.ShopName, FreshShop.ReceiptFooter));
                Assert.Equal("\"a\\\"b\\n\\u003c/script>\\u0001\"", Json.Quote("a\"b\n</script>\u0001"));
                Assert.Equal("\"\"", Json.Quote(null));

                // Values from -40 to 930 give a step of 500, with the ends pushed out to -500 and
                // 1000 and a tick at each step. No values give 0 to 1 in steps of 0.5.
                var scale = ChartScale.Money(new List<decimal> { 120m, 930m, -40m });
                Assert.Equal((-500m, 1000m, 500m), (scale.Min, scale.Max, scale.Step));
                Assert.Equal(new[] { -500m, 0m, 500m, 1000m }, scale.Ticks);
                Assert.Equal((0m, 1m, 0.5m), (ChartScale.Money(new decimal[0]).Min, ChartScale.Money(new decimal[0]).Max, ChartScale.Money(new decimal[0]).Step));

                // Sample contacts are found by an "smp-" id, by phone, or by e-mail domain, and
                // real-looking data is not flagged.
                Assert.True(SampleContacts.IsSample(false, "smp-01", "", ""));
                Assert.True(SampleContacts.IsSamplePhone("+20 100 001 1201"));
                Assert.True(SampleContacts.IsSampleEmail("a@shop.example.com"));
                Assert.False(SampleContacts.IsSample("c1", "01012345678", "a@gmail.com"));
                // A new customer starts with a credit limit of -1.
                Assert.Equal(-1, new Customer().CreditLimit);
            }
            finally { Host.Reset(); }
        }
    }
}
