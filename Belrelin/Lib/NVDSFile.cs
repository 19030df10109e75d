/*
 * Reads and writes NVDS images: a four-byte signature, then entries of tag, status, length and
 * value, ended by a 0xff tag byte. The static loaders build a blank instance with the OTP flag and
 * ratchet value set, then call SetBinFile, which parses the entries into Tags and marks the
 * ratchet-protected ones. FindTag, GetTag and OverwriteTag read and edit that list in memory, and
 * ToTmpFile writes it back out in the same layout. OTP images are 4096 bytes with the first 4092
 * inverted on both load and save, so the list holds uninverted values.
 */
using Belrelin.Common;
using Belrelin.GUI;
using Belrelin.Lib;
using System;
using System.Drawing.Design;
using System.ComponentModel;
using System.Linq;
using System.IO;
using System.Collections.Generic;

namespace Belrelin.Lib
{
    public class NVDSFile
    {
        private TLVCollection tags; //if null, no change

        /// <summary>
        /// Raw bytes as loaded, OTP bytes already inverted; null after a failed or unsigned load.
        /// ToTmpFile copies its last four bytes for OTP images.
        /// </summary>
        private byte[] _content;  //file original content

        /// <summary>
        /// Index where parsing stopped: the 0xff end tag, or the first index at or past 4096.
        /// </summary>
        public int BinFileSize;

        /// <summary>
        /// Path of the last successful load. SetBinFile compares against it to skip reloading, and
        /// the ATM loader replaces it with the ATM path.
        /// </summary>
        public string BinFile;
        /// <summary>
        /// Entries whose header starts below this offset are marked protected while parsing; 0
        /// turns that off, so it must be set before SetBinFile.
        /// </summary>
        public int ratchetValue; //no reset

        public const int MIN_TLV_HEADER_SIZE = 3;

        [DisplayName]
        [ReadOnly(true)]
        [Browsable(true)]
        [TypeConverter(typeof(TLVCollectionConverter))]
        public TLVCollection Tags
        {
            get { return tags; }
            set { tags = value; }
        }

        [DisplayName]
        [ReadOnly(true)]
        [Browsable(false)]
        public int new_ratchet_value
        {
            get
            {
                // Gives the byte just past the last protected value; for example, offset 40 with
                // Len 10 gives 50. With no protected tag the loaded ratchet stays as it is.
                if (count_protect_tags == 0) return ratchetValue;
                TLV tlv = tags[count_protect_tags - 1];

                return tlv._offset + tlv.Len;
            } // get
        }


        /// <summary>
        /// Set only after a signed image parses without an exception; ToString shows BinFile only
        /// while it is true.
        /// </summary>
        public bool is_valid = false;
        private bool isfirsttime = true;
        public bool isotp = false;
        public bool isDumpFromEVK = false;
        /// <summary>
        /// Length of the list prefix ending at the last protected entry; OverwriteProtectTag
        /// inserts at this index and then raises it by one.
        /// </summary>
        public int count_protect_tags = 0;

        public NVDSFile()
        {
            MPUtil.PropertyNameFilled(GetType());

            tags = new TLVCollection();
            _content = new byte[0];
        }

        public static NVDSFile get_blank_flash_rram_nvds_file()
        {
            var nvds_file = new NVDSFile();
            nvds_file.isotp = false;
            nvds_file.ratchetValue = 0;
            return nvds_file;
        } // get_blank_flash_rram_nvds_file

        public static NVDSFile load_flash_rram_nvds_file(string file)
        {
            var nvds_file = get_blank_flash_rram_nvds_file();
            nvds_file.SetBinFile(file);
            return nvds_file;
        } // load_flash_rram_nvds_file

        public static NVDSFile load_mpregion_nvds_file(string file)
        {
            return load_flash_rram_nvds_file(file);
        } // load_mpregion_nvds_file

        public static NVDSFile load_flash_rram_nvds_from_atm(string atm_file)
        {
            // The decoder writes a plain image to a temporary file that is deleted automatically,
            // and that file is parsed like any flash image.
            UniqueTempFilePath tempfile = EnhanceFile.GetAutoDeleteTempFileName(".tmp");
            AtmMeasure.Atm_DecodeFlashNvdsFileFromAtm(atm_file, tempfile.Path);
            var nvds_file = load_flash_rram_nvds_file(tempfile.Path);
            nvds_file.BinFile = atm_file; // change atm file
            return nvds_file;
        }

        public static NVDSFile get_blank_otp_nvds_file()
        {
            var nvds_file = new NVDSFile();
            nvds_file.isotp = true;
            nvds_file.ratchetValue = 0;
            // A blank OTP image: every raw byte 0, the inverse of an erased 0xff.
            nvds_file._content = new byte[4096];
            return nvds_file;
        }

        public static NVDSFile load_otp_nvds_file(string file)
        {
            var nvds_file = get_blank_otp_nvds_file();
            nvds_file.SetBinFile(file);
            return nvds_file;
        } // load_otp_nvds_file

        public static NVDSFile get_blank_secjrnl_file()
        {
            var nvds_file = new NVDSFile();
            nvds_file.isotp = false;
            nvds_file.ratchetValue = 0;
            return nvds_file;
        } // get_blank_secjrnl_file

        public static NVDSFile load_serjrnl_file(string file, int ratchet_value)
        {
            var nvds_file = get_blank_secjrnl_file();
            // Set before SetBinFile because parsing compares each header offset with it; with 20,
            // an entry whose header starts at 12 is protected and one at 20 is not.
            nvds_file.ratchetValue = ratchet_value;
            nvds_file.SetBinFile(file);
            return nvds_file;
        }

        public static NVDSFile LoadSecJrnl(string file, bool ratchet_protect_all_file)
        {
            var nvds_file = new NVDSFile();
            nvds_file.isotp = false;
            nvds_file.ratchetValue = 0;
            // Every parsed entry is marked protected, so count_protect_tags ends equal to the
            // number of entries read.
            nvds_file.SetBinFile(file, ratchet_protect_all_file);
            return nvds_file;
        }

        public void SetBinFile(string filepath, bool ratchet_protect_all_file = false)
        {
            // A second call with the same path is ignored. An empty path only clears is_valid,
            // keeping content and tags apart from turning a null list into an empty one.
            if (filepath == BinFile && !isfirsttime)
            {
                return;
            }

            isfirsttime = false;
            isDumpFromEVK = false;

            is_valid = false;
            if (!string.IsNullOrEmpty(filepath))
            {
                try
                {
                    var fs = File.OpenRead(filepath);
                    _content = new byte[fs.Length];
                    fs.Read(_content, 0, (int)fs.Length);

                    // 同样需要对OTP做反码处理，只对OTP做0xff反码
                    if (isotp)
                    {
                        // Any size other than 4096 throws into the catch below; the last four
                        // bytes are left uninverted.
                        if (fs.Length != 4096) throw new Exception();

                        for (int i = 0; i < 4096 - 4; i++)
                            _content[i] ^= 0xff;
                    }

                    // A wrong signature returns here with an empty tag list and is_valid false.
                    if (!_content.Take(4).ToArray().SequenceEqual(new byte[] { 0x4E, 0x56, 0x44, 0x53 }))
                    {
                        fs.Close();
                        _content = null;
                        tags = new TLVCollection();
                        return;
                    }
                    tags = new TLVCollection();

                    int index = 4;
                    while (index < 4096)
                    {
                        byte[] orilen = null;
                        int tagidx = index;
                        byte tag = _content[index]; if (tag == 0xff) break;

                        byte status = _content[++index];
                        int len = _content[++index];
                        // Lengths of 128 or more take two bytes, low seven bits with the high bit
                        // set and then the rest: 0x85 0x02 gives 5 + (2 << 7) = 261. Both bytes
                        // are kept in orilen so ToTmpFile writes them back unchanged.
                        if ((_content[index] & 0x80) == 0x80)
                        {
                            len = (_content[index] & 0x7f) + (_content[index + 1] << 7);
                            orilen = new byte[] { _content[index], _content[index + 1] };

                            index++;
                        }
                        // index now points at the value. Non-OTP images keep only entries whose
                        // status has 0x04 set and 0x01 clear, so 0x04 is kept while 0x05 and 0x00
                        // are stepped over by their length; OTP images keep every entry.
                        index++;

                        //invalid tag continue
                        if (((status & 0x05) != 0x04) && !isotp)
                        {
                            //invalid or skip otp
                            index += len;
                            continue;
                        }

                        // Offset of the value itself, not of the entry header.
                        int offset = index;
                        byte[] value = _content.Skip(index).Take(len).ToArray();
                        index += len;

                        var tlv = new TLV((NvdsTags)tag, status, value) { _orilen = orilen, _offset = offset };
                        if (ratchet_protect_all_file || (ratchetValue > 0 && tagidx < ratchetValue))
                        {
                            tlv._boRatchetProtect = true;
                        }
                        else
                        {
                            tlv._boRatchetProtect = false;
                        }
                        tags.Add(tlv);
                        // Raised after each protected entry, so it ends at the list size just
                        // after the last one.
                        if (tlv._boRatchetProtect)
                        {
                            count_protect_tags = tags.Count;
                        }
                             
                    }

                    if (!isDumpFromEVK)
                    {
                        BinFileSize = index;
                        is_valid = true;
                        BinFile = filepath;
                    }
                    else
                    {
                        _content = null;
                        tags = null;
                    }
                    fs.Close();
                }
                catch (Exception)
                {
                    // Any exception while opening, reading or parsing lands here; is_valid stays
                    // false and the null list is replaced by an empty one below.
                    _content = null;
                    tags = null;
                }
            }

            if (tags == null)
            {
                tags = new TLVCollection();
            }
        }

        public int GetTagCount()
        {
            return tags.Count;
        }

        public IEnumerable<TLV> GetTags()
        {
            return tags;
        }

        /// <summary>
        /// Takes the first entry with a matching tag, whether or not IS_TAG_OK holds, converted by
        /// GetData; a zero-length DEVNAME and a missing tag both give null.
        /// </summary>
        public object GetTag(NvdsTags tag, Type type)
        {
            if (tags == null) return null;

            foreach (var d in tags)
                if (d.Tag == (int)tag)
                    if (tag == NvdsTags.DEVNAME && d.Len == 0) return null;
                    else return d.GetData(type);
            return null;
        }

        /// <summary>
        /// Copies the content array byte for byte and each entry through its clone method, so
        /// adding or removing entries in the copy leaves this list as it is.
        /// </summary>
        public NVDSFile Mimic()
        {
            NVDSFile ret = new NVDSFile();

            ret.isotp = isotp;
            ret.ratchetValue = ratchetValue;
            ret.isfirsttime = isfirsttime;
            ret.is_valid = is_valid;

            if (_content != null)
            {
                ret._content = new byte[_content.Length];
                Array.Copy(_content, 0, ret._content, 0, _content.Length);
            }

            ret.BinFileSize = BinFileSize;
            ret.BinFile = BinFile;
            ret.isfirsttime = isfirsttime;
            ret.isotp = isotp;
            ret.ratchetValue = ratchetValue;
            ret.isDumpFromEVK = isDumpFromEVK;
            ret.count_protect_tags = count_protect_tags;

            if (tags != null)
            {
                ret.tags = new TLVCollection();
                foreach (var d in tags)
                {
                    ret.tags.Add(d.clone());
                }
            }

            return ret;
        }

        /// <summary>
        /// Only entries passing IS_TAG_OK count; returns null when none match or when tags is null.
        /// </summary>
        public TLV FindTag(NvdsTags tag, bool from_end = false)
        {
            if (!from_end)
            {
                return tags?.Find(x => x.Tag == (int)tag && x.IS_TAG_OK());
            }
            else
            {
                return tags?.FindLast(x => x.Tag == (int)tag && x.IS_TAG_OK());
            }
        }

        private bool TagCompare(byte[] vnvm, byte[] v2)
        {
            if (vnvm.Length != v2.Length) return false;

            for (int i = 0; i < vnvm.Length; i++)
                if (vnvm[i] != v2[i]) return false;

            return true;
        }

        /// <summary>
        /// True when lengths match and every bit set in the new value is already set in the old
        /// one: old 0x0F allows new 0x05 but not 0x10.
        /// </summary>
        private bool OtpCanReplace(byte[] vnvm, byte[] v2)
        {
            if (vnvm.Length != v2.Length) return false;

            for (int i = 0; i < vnvm.Length; i++)
                if ((vnvm[i] | v2[i]) != vnvm[i]) return false;

            return true;
        }


        //! Insert_index = -1 append, 0 insert head
        /// <summary>
        /// OverwriteTag
        /// </summary>
        /// <param name="insert_index">Insert_index = -1 append, 0 insert head</param>
        public bool OverwriteTag(TLV tlv, bool isforce = false, int insert_index = -1)
        {

            // Picks the existing valid entry with the same tag, first for OTP and last otherwise,
            // then updates it in place, refuses, or adds the new entry; true means the list
            // changed.
            List<TLV> tlvs = tags?.FindAll(x => x.Tag == tlv.Tag && x.IS_TAG_OK());

            TLV fd = null;

            if (tlvs.Count() > 0)
            {
                if (isotp)
                    fd = tlvs[0];
                else
                    fd = tlvs.Last();
            }

            // Tags 252 and above never match for an update, so they are always added as new
            // entries.
            if (fd != null && fd.Tag < 252)
            {
                //0x80 not allow overwrite
                if (fd.IS_TAG_LOCKED() && !isforce)
                {
                    MPLoggerService.LOG("main").Warn($"tag : 0x{fd.Tag:X} len: {fd.Len} lock skip");
                    return false;
                }

                //same do nothing
                if (TagCompare(fd.Value, tlv.Value))
                {
                    MPLoggerService.LOG("main").Debug($"tag : 0x{fd.Tag:X} len: {fd.Len} same skip");
                    return false;
                }

                if (isotp)
                {
                    // If the new value keeps only bits the old one has, it replaces the value in
                    // the same entry; otherwise the old entry is marked erased and the new one is
                    // added.
                    if (OtpCanReplace(fd.Value, tlv.Value))
                    {
                        MPLoggerService.LOG("main").Debug("tag : " + $"0x{fd.Tag:X} len: {fd.Len} can changed");
                        fd.Value = tlv.Value;
                        return true;
                    }
                    else
                    {
                        fd.SET_TAG_ERASED();
                        MPLoggerService.LOG("main").Debug("tag : " + $"0x{fd.Tag:X} len: {fd.Len} erase");
                    }
                }
                else
                {
                    // A protected old entry stays and, after the warning, the new entry is still
                    // added. An unprotected old entry is updated in place when the new one is
                    // unprotected, and removed so the new protected one is added otherwise.
                    if (fd._boRatchetProtect)
                    {
                        MPLoggerService.LOG("main").Warn($"tag : 0x{fd.Tag:X} len: {fd.Len} is be protected");
                    }
                    else if (!tlv._boRatchetProtect)
                    {
                        //非otp overwrite
                        fd.Len = tlv.Len;
                        // Length bytes and status come from the new entry too, so ToTmpFile writes
                        // the new header.
                        fd._orilen = tlv._orilen;
                        fd._status = tlv._status;
                        fd.Value = tlv.Value;
                        fd.Readable = tlv.Readable;

                        MPLoggerService.LOG("main").Debug($"tag : 0x{fd.Tag:X} len: {fd.Len} overwrite");
                        return true;
                    }
                    else
                    {
                        //old not protect, new protect, kill the old, add to new
                        tags.Remove(fd);
                    }
                }
            }

            MPLoggerService.LOG("main").Debug($"tag : 0x{tlv.Tag:X} len: {tlv.Len} add");

            // -1 appends after the last entry; any other index inserts there and recomputes the
            // offset of each later entry, while index 0 keeps the entry's own offset.
            if (insert_index == -1)
            {
                if (tags.Count > 0)
                {
                    tlv._offset = get_next_tag_offset(tags.Last());
                }
                else
                {
                    tlv._offset = 0;
                }
                tags.Add(tlv);
            }
            else
            {
                if (insert_index!=0)
                {
                    tlv._offset = get_next_tag_offset(tags[insert_index - 1]);
                }

                tags.Insert(insert_index, tlv);
                for (int i = insert_index + 1; i < tags.Count; i++)
                {
                    tags[i]._offset = get_next_tag_offset(tags[i - 1]);
                }
            }
            return true;
        } // OverwriteTag

        /// <summary>
        /// Adds this entry's length and a 3-byte header, or 4 bytes when Len exceeds 128, to its
        /// offset: offset 10 and Len 20 give 33.
        /// </summary>
        private int get_next_tag_offset(TLV tag)
        {
            int add_len = 3;
            if (tag.Len > 128)
            {
                add_len++;
            } // if

            return tag._offset + tag.Len + add_len;
        } // get_next_tag_offset

        //! Protect tags insert before no-protect tags
        public bool OverwriteProtectTag(TLV tlv, bool isforce = false)
        {
            tlv._boRatchetProtect = true;

            // Inserting at count_protect_tags places the entry after the protected prefix and
            // before unprotected ones; the count grows only when the overwrite succeeded.
            if (!OverwriteTag(tlv, isforce, count_protect_tags))
            {
                return false;
            }
            count_protect_tags++;
            return true;
        } // OverwriteProtectTag

        public void ReplaceBeaconPower(GAIN gain)
        {
            Tags.ReplaceBeaconPower(gain);
        } // ReplaceBeaconPower

        public void OverwriteTags(List<TLV> owtags)
        {
            // Default arguments apply, so locked entries are skipped and the results are not
            // collected.
            foreach (var d in owtags)
                this.OverwriteTag(d);
        }

        public string ToTmpFile(string file = null, int min_file_size = 0)
        {
            if (file == null)
                file = EnhanceFile.GetTempFileName(".tmp").Path;

            if (isotp) min_file_size = 4096;

            var outs = new List<byte>();
            outs.AddRange(new byte[] { 0x4E, 0x56, 0x44, 0x53 });
            foreach (var d in tags)
            {
                outs.Add((byte)d.Tag);
                outs.Add(d._status);
                // Entries from a file keep their original length bytes; others are encoded fresh,
                // Len 300 becoming 0xAC 0x02 (44 with the high bit set, then 300 >> 7 = 2).
                if (d._orilen != null)
                {
                    for (int j = 0; j < d._orilen.Length; j++) outs.Add(d._orilen[j]);
                }
                else
                {
                    if (d.Len > 127)
                    {
                        outs.Add((byte)((d.Len & 0x7f) | 0x80));
                        outs.Add((byte)(d.Len >> 7));
                    }
                    else outs.Add((byte)d.Len);
                }
                outs.AddRange(d.Value);
            }

            // Short output is padded with 0xff up to min_file_size; otherwise five 0xff bytes
            // close the list, the first acting as the end tag.
            if (min_file_size > outs.Count)
                outs.AddRange(Enumerable.Repeat((byte)0xff, min_file_size - outs.Count));
            else
            {
                outs.Add(0xff);
                outs.Add(0xff);
                outs.Add(0xff);
                outs.Add(0xff);
                outs.Add(0xff);
            }

            if (isotp)
            {
                // Only bytes 0 to 4091 are inverted, so 0xff padding there becomes 0x00 in the
                // file.
                for (int i = 0; i < 4096 - 4; i++)
                {
                    outs[i] ^= 0xFF;
                }

                //最后4个为otp末尾的不区分的 以便给EVK识别
                for (int i = 4096 - 4; i < 4096; i++)
                {
                    // Copies the last four bytes from the loaded content, which holds 4096 bytes
                    // for an OTP file, loaded or blank.
                    outs[i] = _content[i];
                }
            }

            using (var ofs = System.IO.File.Create(file))
            {
                ofs.Write(outs.ToArray(), 0, outs.Count);
            }
            return file;
        } // ToTmpFile
        public override string ToString()
        {
            return $"{(is_valid ? BinFile : "")}";
        }
    }
}
