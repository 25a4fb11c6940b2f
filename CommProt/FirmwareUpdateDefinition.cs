/*
 * Describes one firmware release for a set of hardware codes, and builds such a description by
 * parsing an EFX image byte by byte. CreateFromFile gets the bytes and checks the header. When the
 * file is a .efx archive, it first unzips it through a SharpZipLib assembly loaded at run time. It
 * then reads the hardware codes, the version and optional release notes, and walks tagged data
 * blocks until a terminator byte. Finally it compares a trailing CRC16 against one it computes
 * itself. Any malformed input or exception yields null, never a partly filled definition.
 * GetSuitableFirmwareUpdateDefinitions filters parsed definitions by hardware code and minimum
 * version, newest first, and equality looks only at the code set and the coded version.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System;

namespace CommProt
{
    /// <summary>
    /// A firmware update definition is part of a .efx file content and collects a
    /// program or parameter data blocks for a special instance. The definition
    /// knows the hw codes of those devices where this firmware can be used on and
    /// the version notice.
    /// Contract:
    /// - SuitableForHWCode <fwUpdateDef> != null =>
    ///   "device->HWCode IS-ELEM? <fwUpdateDef>->SuitableForHWCodes"
    /// - FirmwareVersionCoded has the major version at its highest valued byte, the
    ///   minor version at the middle byte and the build version at its lowest byte.
    /// </summary>
    public class FirmwareUpdateDefinition
    {
        /// <summary>
        /// The numeric values are the control bytes that tag each block in the image, which is why
        /// CreateFromFile casts them to byte in its switch; changing a value changes which control
        /// byte the parser accepts for that block type.
        /// </summary>
        public enum BlockType
        {
            Invalid = 0,
            BootloaderCommand = 40,
            MemoryContent = 50
        }

        /// <summary>
        /// The FirmwareUpdateDefinition contains one or more data blocks. Within
        /// efx files those data block are encrypted. If these blocks were
        /// extracted they become a series of this BlockData.
        /// </summary>
        /// <see cref="FirmwareUpdateDefinition">
        /// </see>
        public class BlockData
        {
            /// <summary>
            /// Decides which of the other properties carry meaning; CreateFromFile sets MemoryId
            /// and StartAddress only for MemoryContent blocks and leaves them zero for bootloader
            /// commands.
            /// </summary>
            public BlockType BlockType { get; set; }

            /// <summary>
            /// only if BlockType == MemoryContent
            /// </summary>
            public byte MemoryId { get; set; }

            /// <summary>
            /// only if BlockType == MemoryContent
            /// </summary>
            public uint StartAddress { get; set; }

            /// <summary>
            /// Holds a fresh copy of the block's bytes taken from the file content, sized by the
            /// block's own length field.
            /// </summary>
            public byte[] Data { get; set; }
        }

        /// <summary>
        /// List of strings containing the HW codes of all devices the firmware
        /// block is suitable for.
        /// </summary>
        public IList<string> SuitableForHWCodes { get; set; }

        /// <summary>
        /// Notation to display this firmware update to the user.
        /// </summary>
        public string FirmwareVersionToDisplay { get; set; }

        /// <summary>
        /// Version notice of the firmware update. Major version is placed on
        /// highest valued byte (MSB), minor version is placed at the middle byte
        /// and build version at lowest byte (LSB).
        /// </summary>
        public uint FirmwareVersionCoded { get; set; }

        /// <summary>
        /// Read me for firmware update which may contain additional remarks or a
        /// signature. This attribute is an optional attribute.
        /// </summary>
        public string ReleaseNotes { get; set; }

        /// <summary>
        /// List of data block which might be a program for a device or a plain
        /// parameter data content written to the memory directly. Data blocks are
        /// encrypted before putting into an EFX file and decrypted after loading
        /// the EFX file.
        /// </summary>
        public IList<BlockData> DataBlocks { get; set; }

        /// <summary>
        /// Both lists start empty so the parser can Add to them directly, and Equals, GetHashCode
        /// and the suitability filter don't meet null lists unless a caller assigns null later.
        /// </summary>
        public FirmwareUpdateDefinition()
        {
            SuitableForHWCodes = new List<string>();
            DataBlocks = new List<BlockData>();
        }

        public override string ToString()
        {
            // Uses only the display version, for example "Version 1.2.3"; if
            // FirmwareVersionToDisplay is null the result is just "Version ".
            return "Version " + FirmwareVersionToDisplay;
        }

        public override bool Equals(object obj)
        {
            // The type test rejects null and any other type, so only FirmwareUpdateDefinition
            // instances can compare equal.
            if (obj is FirmwareUpdateDefinition)
            {
                FirmwareUpdateDefinition other = (FirmwareUpdateDefinition)obj;
                // Display text, release notes and data blocks are ignored here. For example, codes
                // {"1","2"} against {"2","1"} with the same coded version are equal, because only
                // counts and membership are compared, not order.
                return
                    other.SuitableForHWCodes.Count == SuitableForHWCodes.Count &&
                    (from c in other.SuitableForHWCodes
                     where !SuitableForHWCodes.Contains(c)
                     select c).Count() == 0 &&
                    other.FirmwareVersionCoded.Equals(FirmwareVersionCoded);
            }

            return false;
        }

        public override int GetHashCode()
        {
            // The start value 13 and factor 7 mix the two parts, and the XOR over the codes gives
            // the same result in any order, which matches the order-free comparison in Equals.
            int hash = 13;
            // Equals compares the codes as a set, so the hash is taken over the distinct codes.
            hash = (hash * 7) + SuitableForHWCodes.Distinct().Aggregate(0, (h, c) => h ^ c.GetHashCode());
            // Only the coded version enters the hash, not the display string, just as in Equals.
            hash = (hash * 7) + FirmwareVersionCoded.GetHashCode();

            return hash;
        }

        /// <summary>
        /// Returns a list of FirmwareUpdateDefinitions the passed 'hwCode' is
        /// suitable to. The result list is ordered by FirmwareUpdateDefinition
        /// descending FirmwareVersionCoded attribute.
        /// </summary>
        /// <param name="hwCode">
        /// Device.HWCode
        /// </param>
        /// <param name="availableDefs">
        /// List of FirmwareUpdateDefinitions where to search from.
        /// </param>
        /// <param name="onlyFwVersionsAbove">
        /// Ignores FirmwareUpdateDefinitions with lower FirmwareVersionCoded
        /// codes.
        /// </param>
        /// <returns>
        /// List of FirmwareUpdateDefinition.
        /// </returns>
        public static IList<FirmwareUpdateDefinition> GetSuitableFirmwareUpdateDefinitions(
            string hwCode,
            IList<FirmwareUpdateDefinition> availableDefs,
            uint onlyFwVersionsAbove = 0)
        {
            // Matches are copied into a new list, so the caller's list is never reordered or
            // changed, and a null input simply yields an empty result.
            var result = new List<FirmwareUpdateDefinition>();
            if (availableDefs != null)
            {
                foreach (var def in availableDefs)
                {
                    // The hardware code must match one stored string exactly, and parsed codes are
                    // decimal strings such as "513". The version test is strictly greater: with
                    // the default 0 every definition above zero qualifies, and passing a coded
                    // version V returns only definitions above V.
                    if (def.SuitableForHWCodes.Contains(hwCode) &&
                        def.FirmwareVersionCoded > onlyFwVersionsAbove)
                    {
                        result.Add(def);
                    }
                }
            }

            // Sorts highest coded version first; LINQ ordering is stable, so definitions with
            // equal versions keep their order from the input list.
            return (from fw in result orderby fw.FirmwareVersionCoded descending select fw).ToList<FirmwareUpdateDefinition>();
        }

        /// <summary>
        /// Create a FirmwareUpdateDefinition by file passed.
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static FirmwareUpdateDefinition CreateFromFile(string filename, string hwCode = "")
        {
            // open just passed file
            if (File.Exists(filename) == false)
            {
                // A missing file returns null just like a malformed one, so the caller gets the
                // same answer for both cases.
                return null;
            }

            // Everything after the existence check sits inside a catch-all, so an index past the
            // end of content, a cast failure or a reflection error ends in the null return at the
            // bottom.
            try
            {
                // Stays null when the .efx branch cannot load the library, find the type or find
                // an entry; the length check after the branches then rejects it.
                byte[] content = null;
                // The extension test is case-insensitive through ToLower; every other extension is
                // read as an image that is already unpacked.
                if (filename.ToLower().EndsWith(".efx"))
                {   // EFX files are zipped and password protected we have to unzip and decrypt it ...
                    // This inner catch swallows errors of the unzip step alone, leaving content
                    // null, so the method still returns null through the length check rather than
                    // the outer catch.
                    try
                    {
                        //////////////////////////////////////////////////////////////////////
                        ///// dynamic loading as this assembly is not referenced directly ...

                        // get base directory
                        string path = AppDomain.CurrentDomain.BaseDirectory;
                        // The zip library is looked for only in the application's base directory;
                        // if the file is not there, nothing is unpacked and content stays null.
                        path = Path.Combine(path, "ICSharpCode.SharpZipLib.dll");

                        // Examine the absolute path whether its a file, or a directory... OR if it doesn't exist
                        if (File.Exists(path))
                        {
                            // LoadFrom: use to load an assembly based on its path
                            // Use Load if you have the assembly reference or know the full path of the assembly to load
                            Assembly loaded = Assembly.LoadFrom(path);

                            // retrieve class via name
                            Type cZipInputStream =
                                loaded.GetTypes().Where(t => t.Namespace == "ICSharpCode.SharpZipLib.Zip" &&
                                 t.Name.Equals("ZipInputStream")).FirstOrDefault();

                            // The type was chosen by namespace and name among all types of the
                            // loaded assembly; if it is absent nothing is read.
                            if (cZipInputStream != null)
                            {
                                // The opened file stream is passed to the ZipInputStream
                                // constructor, which reads the archive from it.
                                using (FileStream fs = File.OpenRead(filename))
                                {
                                    // instanciate ZipInputStream, configure password and
                                    // extract the one and only entry using MemoryStream
                                    object zinst = Activator.CreateInstance(cZipInputStream, new object[] { fs });


                                    PropertyInfo pPassword = cZipInputStream.GetProperty("Password");
                                    // The password is set before the first entry is requested,
                                    // because reading the entry's data depends on it.
                                    pPassword.SetValue(zinst, "EFX_ZIP_PASSWORD_PLACEHOLDER", null);

                                    // Only the first entry of the archive is read; any further
                                    // entries are ignored.
                                    object entry = cZipInputStream.InvokeMember(
                                                        "GetNextEntry",
                                                        BindingFlags.InvokeMethod,
                                                        null,
                                                        zinst,
                                                        null);

                                    // An archive without entries leaves content null.
                                    if (entry != null)
                                    {
                                        using (MemoryStream efxContent = new MemoryStream())
                                        {
                                            // The variable starts as the buffer size and is then
                                            // reused to hold the byte count each Read call
                                            // returns.
                                            int bufSize = 8192;
                                            byte[] buf = new byte[bufSize];

                                            while (true)
                                            {
                                                // Read returns how many bytes it put into buf, and
                                                // zero or less ends the loop, so an entry of any
                                                // length is gathered in 8192-byte steps.
                                                bufSize = (int)cZipInputStream.
                                                                InvokeMember(
                                                                    "Read",
                                                                    BindingFlags.InvokeMethod,
                                                                    null,
                                                                    zinst,
                                                                    new object[] { buf, 0, buf.Length });

                                                if (bufSize <= 0)
                                                {
                                                    break;
                                                }

                                                efxContent.Write(buf, 0, bufSize);
                                            }

                                            efxContent.Position = 0;
                                            content = efxContent.ToArray();
                                        }
                                    }

                                    // Close and Dispose are invoked by name because the type is
                                    // known only through reflection; both run whether or not an
                                    // entry was found.
                                    cZipInputStream.InvokeMember(
                                                        "Close",
                                                        BindingFlags.InvokeMethod,
                                                        null,
                                                        zinst,
                                                        null);

                                    cZipInputStream.InvokeMember(
                                                        "Dispose",
                                                        BindingFlags.InvokeMethod,
                                                        null,
                                                        zinst,
                                                        null);

                                    fs.Close();
                                }
                            }
                        }
                    }
                    catch
                    {
                        // do not display messages boxes as this method is not supposed to
                        // display something if this is not an EFX file, etc...
                    }

                }
                else
                {
                    // Files without the .efx extension are taken as raw image bytes in the same
                    // layout the parser expects below.
                    content = File.ReadAllBytes(filename);
                }

                // not at least two column bytes for version and one
                // data block ?
                if ((content == null) || (content.Count() < 16))
                {
                    // Sixteen bytes is the smallest image that can pass: 4 magic bytes, a format
                    // byte, a count byte, one 2-byte code, 3 version bytes, a 2-byte padding
                    // length, a terminator byte and the 2-byte CRC.
                    return null;
                }

                // The counter is the read cursor through content. Every field read advances it
                // with counter++, so the order of reads inside each expression follows the file
                // layout.
                uint counter = 0;

                // check identification of an EFX file: "EEFW"
                if ((((char)content[counter++]) != 'E') ||
                    (((char)content[counter++]) != 'E') ||
                    (((char)content[counter++]) != 'F') ||
                    (((char)content[counter++]) != 'W'))
                {
                    // no EFX File
                    return null;
                }

                // check 1 as version of EFX format ...
                if (content[counter++] != 1)
                {
                    // wrong version
                    return null;
                }

                // get number of suitable devices for this firmware
                byte suitableForCount = content[counter++];
                // Between 1 and 64 hardware codes are accepted; a count of zero or more than 64
                // rejects the file.
                if ((suitableForCount == 0) ||
                    (suitableForCount > 64))
                {
                    return null;
                }

                // create what we have to deliver as our result
                var def = new FirmwareUpdateDefinition();

                // read HW codes of suitable compatible devices
                UInt16 hwCodeValue;
                for (int i = 0; i < suitableForCount; i++)
                {
                    // Each code is two bytes, low byte first, because C# evaluates the operands
                    // left to right; bytes 0x01, 0x02 give 1 + 2*256 = 513.
                    hwCodeValue = (UInt16)(
                                 content[counter++] +
                                 (content[counter++] * 256));

                    // Stored as the decimal string, for example "513", which is the form a hwCode
                    // needs to match in GetSuitableFirmwareUpdateDefinitions.
                    def.SuitableForHWCodes.Add(hwCodeValue.ToString());
                }

                // extract version of firmware as a plain information
                byte fwMajor = content[counter++];
                byte fwMinor = content[counter++];
                byte fwBuild = content[counter++];
                // Version bytes 1, 2, 3 display as "1.2.3". The same three bytes go to
                // Device.BuildFirmwareVersionCoded, which gives the value used for comparing,
                // sorting and equality.
                def.FirmwareVersionToDisplay = string.Format("{0}.{1}.{2}", fwMajor, fwMinor, fwBuild);
                def.FirmwareVersionCoded = Device.BuildFirmwareVersionCoded(
                                                fwMajor,
                                                fwMinor,
                                                fwBuild);

                // extract any additional notes remarks and release signature
                UInt16 paddingLength = (UInt16)(
                                       content[counter++] +
                                       (content[counter++] * 256));

                // extract release notes if exists
                UInt16 remainingPadding = paddingLength;
                // The padding length counts every byte between the version and the first block.
                // When it is at least 2, the first two of those bytes hold the release-notes
                // length. For example, padding 10 with a note length of 5 reads the notes and then
                // skips the remaining 3 bytes.
                if (paddingLength >= 2)
                {
                    // not at least two more bytes for release note's length?
                    if ((counter + paddingLength) >= content.Count())
                    {
                        // The whole padding must fit, with at least one byte after it; otherwise
                        // the file is rejected.
                        return null;
                    }
                    UInt16 releaseNoteLength = (UInt16)(
                                                content[counter++] +
                                                (content[counter++] * 256));

                    // Tracks how much padding is still unread once the 2-byte length field is
                    // consumed.
                    remainingPadding -= 2;

                    if (releaseNoteLength > 0)
                    {
                        // not enough data left to provide control column ?
                        if ((counter + releaseNoteLength) >= content.Count())
                        {
                            // The notes must fit with at least one byte after them, or the file is
                            // rejected.
                            return null;
                        }

                        // The notes are decoded through the default code page and cut at the first
                        // zero or 0xFF byte, so the text may be shorter than releaseNoteLength.
                        def.ReleaseNotes = StringHelper.ExtractStringContent(
                                                            content,
                                                            (int)counter,
                                                            releaseNoteLength);
                        // The cursor moves past the full declared note length, not just the
                        // decoded text.
                        counter += releaseNoteLength;
                        // The notes count against the padding, so only the unknown tail is left to
                        // skip.
                        remainingPadding -= releaseNoteLength;
                    }
                }

                // release note could have an unknown length
                // unknown part is supposed to be a signature in the future
                if (remainingPadding > 0)
                {
                    // Skips what the notes did not use, or the whole padding when it is 0 or 1,
                    // without reading it.
                    counter += remainingPadding;
                }

                // Blocks follow one after another until a terminator byte, or until content runs
                // out; each block starts with a control byte.
                bool loopEndReached = false;
                while (
                    (loopEndReached == false) &&
                    (counter < content.Count()))
                {
                    //signature control byte
                    byte controlByte = content[counter++];
                    switch (controlByte)
                    {
                        // Control byte 0 or 90 ends the block list; the two CRC bytes must then
                        // follow directly.
                        case 0:
                        case 90: // 'Z'
                            loopEndReached = true;
                            break;
                        // Bootloader command block: control byte 40, then a 2-byte length with the
                        // low byte first, then that many bytes.
                        case (byte)BlockType.BootloaderCommand:
                            {
                                // not enough data left to provide necessarly
                                // length information ?
                                if ((counter + 2) >= content.Count())
                                {
                                    // More than two bytes must remain after the control byte,
                                    // since the length field is followed by data or at least the
                                    // terminator and CRC.
                                    return null;
                                }

                                // get bootloader command length
                                UInt32 length =
                                    (UInt32)(
                                    content[counter++] +
                                   (content[counter++] * 256));

                                // not enough data left to provide necessarly
                                // encrypted data ?
                                if ((counter + length) >= content.Count())
                                {
                                    return null;
                                }

                                // copy bootloader command 
                                byte[] blockData = new byte[length];
                                // The bound check above needs at least one byte after the block.
                                // For example, a 3-byte block at cursor 10 is accepted in 14 bytes
                                // of content (13 < 14) but rejected in 13.
                                Array.Copy(content, counter, blockData, 0, length);
                                // The cursor now points at the next control byte.
                                counter += length;

                                // add data block to firmware definition
                                var bc = new BlockData();
                                bc.BlockType = BlockType.BootloaderCommand;
                                bc.Data = blockData;
                                def.DataBlocks.Add(bc);
                                break;
                            }
                        // Memory content block: control byte 50, a memory id byte, a 4-byte start
                        // address and a 4-byte length, both low byte first, then the data. For
                        // example, address bytes 00 10 00 00 give 0x1000.
                        case (byte)BlockType.MemoryContent:
                            {
                                // not enough data left to provide necessarly
                                // addressing information ?
                                if ((counter + 9) >= content.Count())
                                {
                                    // More than nine bytes must remain, enough for the id, the
                                    // address, the length field and at least one more byte.
                                    return null;
                                }

                                // get memory id
                                byte memoryId = content[counter++];

                                // get memory start address
                                uint address =
                                    (uint)(
                                    (content[counter++] +
                                      (content[counter++] * 256) +
                                     (content[counter++] * 65536)) +
                                    (content[counter++] * 16777216));

                                // get memory block length information
                                uint length =
                                    (uint)(
                                    (content[counter++] +
                                    (content[counter++] * 256)+
                                    (content[counter++] * 65536)) +
                                    (content[counter++] * 16777216));

                                // not enough data left to provide necessarly
                                // encrypted data ?
                                if ((counter + length) >= content.Count())
                                {
                                    // As for bootloader commands, the data must fit with at least
                                    // one byte after it.
                                    return null;
                                }

                                // copy data block data
                                byte[] blockData = new byte[length];
                                Array.Copy(content, counter, blockData, 0, length);
                                counter += length;

                                // add data block to firmware definition
                                var bc = new BlockData();
                                bc.BlockType = BlockType.MemoryContent;
                                bc.MemoryId = memoryId;
                                // MemoryId and StartAddress are filled only for this block type.
                                bc.StartAddress = address;
                                bc.Data = blockData;
                                def.DataBlocks.Add(bc);

                                break;
                            }
                        default:
                            {
                                // An unknown control byte makes the whole file invalid; such
                                // blocks are not skipped.
                                return null;
                            }
                    }
                }

                // after loop exit there should at least two bytes left providing a CRC
                if ((counter + 2) != content.Count())
                {
                    // The test is for equality, so a missing CRC byte or any extra byte after the
                    // CRC rejects the file.
                    return null;
                }

                // calculate CRC of whole block
                UInt16 crcValue = CalcCRC16.GetCRC16(content, (int)counter);

                // get provided CRC16 code
                UInt16 providedCRC16 = (UInt16)(
                                            content[counter++] +
                                            (content[counter++] * 256));

                // Check CRC
                if (crcValue != providedCRC16)
                {
                    // Provided CRC is wrong ...
                    return null;
                }

                // now we have our filled entity and return it 
                return def;
            }
            catch
            {
            }

            // Reached only after the outer catch has swallowed an exception, for example an index
            // past the end of content while reading a header field or a length.
            return null;
        }
    }
}
