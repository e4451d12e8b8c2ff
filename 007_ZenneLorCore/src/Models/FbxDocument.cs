/*
 * Builds a tree of FbxNode under an unnamed root from the bytes of an FBX file. Read picks the
 * binary or the text parser by checking whether the bytes open with the binary marker. The chosen
 * parser fills the root's Children and Values in place. The version comes from the binary header,
 * or from the FBXHeaderExtension/FBXVersion node in text, and is 0 there when that node is absent.
 * Both parsers move a private cursor forward as they consume input and stop at nesting deeper than
 * DeepestNesting. Exceptions that IsDamage accepts are rethrown as ModelFormatException, so a
 * malformed file surfaces as one kind of error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace VelvoVo.ZenneLor.Core.Models
{
    /// <summary>
    /// It reads the two shapes an FBX file can take, because the binary one and the text one carry
    /// the very same tree, and the rest of the reader doesn't want to know which it got:
    /// https://help.autodesk.com/view/FBX/2020/ENU/?guid=FBX_Developer_Help_Binary_Format_Description_html
    /// </summary>
    public static class FbxDocument
    {
        /// <summary>
        /// The first 21 bytes are compared with this marker, including its two spaces and the
        /// trailing NUL.
        /// </summary>
        private const string BinaryMark = "Kaydara FBX Binary  \0";
        /// <summary>
        /// The header is the 21-byte marker, two more bytes and a 4-byte version at offset 23, so
        /// 23 + 4 = 27 is where the first node starts.
        /// </summary>
        private const int HeaderLength = 27;
        /// <summary>
        /// From this version on, node headers use 8-byte offsets and counts instead of 4-byte ones:
        /// 7400 reads 4 bytes and 7500 reads 8.
        /// </summary>
        private const int WideVersion = 7500;
        private const int DeepestNesting = 64;

        public static FbxNode Read(byte[] bytes, out int version)
        {
            // The length check also keeps the version read at offsets 23 to 26 inside the array.
            if (bytes == null || bytes.Length < HeaderLength)
                throw new ModelFormatException("It's too short to be an FBX file.");

            var root = new FbxNode(string.Empty);
            try
            {
                // Anything without the marker is treated as text; the text parser rejects it if no
                // top-level node comes out.
                if (Encoding.ASCII.GetString(bytes, 0, BinaryMark.Length) == BinaryMark)
                {
                    version = (int)BitConverter.ToUInt32(bytes, 23);
                    new BinaryParser(bytes, version >= WideVersion).Read(root);
                }
                else
                {
                    new TextParser(Encoding.UTF8.GetString(bytes)).Read(root);
                    // The text form keeps its version in a node rather than a header, and a
                    // missing node on either level gives 0.
                    version = (int?)root.Find("FBXHeaderExtension")?.Find("FBXVersion")?.Long() ?? 0;
                }
            }
            catch (Exception ex) when (IsDamage(ex))
            {
                throw new ModelFormatException("The FBX file is damaged: " + ex.Message);
            }

            return root;
        }

        /// <summary>
        /// The things a broken file is found to do. The other kinds of mistake - a byte that's
        /// out of place, a frame that's lost - deserve to be read rather than caught in a net, so
        /// they are left to go through the way they go everywhere else.
        /// </summary>
        internal static bool IsDamage(Exception ex)
        {
            // These are what the parsing steps raise on bad input: BitConverter or MemoryStream on
            // offsets past the end, array indexing, DeflateStream on corrupt data, and the checked
            // multiplication on a huge count.
            return ex is ArgumentException or IndexOutOfRangeException or IOException
                or InvalidDataException or OverflowException or FormatException
                or InvalidCastException or NullReferenceException or KeyNotFoundException;
        }

        /// <summary>
        /// The binary shape: a chain of nodes, each holding some typed values and the nodes it
        /// turns into under it, going on until a node with nothing in it.
        /// </summary>
        private sealed class BinaryParser
        {
            private readonly byte[] _bytes;
            private readonly bool _isWide;
            /// <summary>
            /// The cursor starts right after the fixed header.
            /// </summary>
            private int _position = HeaderLength;

            public BinaryParser(byte[] bytes, bool isWide) { _bytes = bytes; _isWide = isWide; }
            /// <summary>
            /// The top level ends at the end of the bytes or at the first null record.
            /// </summary>
            public void Read(FbxNode root) { while (_position < _bytes.Length) { var child = ReadNode(0); if (child == null) break; root.Children.Add(child); } }

            private FbxNode ReadNode(int depth)
            {
                if (depth > DeepestNesting)
                    throw new ModelFormatException("The FBX file is damaged: its elements are nested too deep.");

                // Each node header holds the absolute offset where the node ends, its value count,
                // then the values' byte length, which is skipped because every value's type code
                // gives its own size.
                long end = ReadOffset();
                long valueCount = ReadOffset();
                ReadOffset();
                byte nameLength = _bytes[_position++];
                string name = Encoding.UTF8.GetString(_bytes, _position, nameLength);
                _position += nameLength;

                // A null record has an end offset of 0 and closes a list of children; its header
                // is still consumed first.
                if (end == 0) return null;
                // The end must lie between the cursor and the end of the data, which also keeps
                // the int cast below in range.
                if (end > _bytes.Length || end < _position)
                    throw new ModelFormatException("The FBX file is damaged: it ends too soon.");

                var node = new FbxNode(name);
                for (long i = 0; i < valueCount; i++) node.Values.Add(ReadValue());
                while (_position < end) { var child = ReadNode(depth + 1); if (child == null) break; node.Children.Add(child); }
                // The cursor jumps to the recorded end, so anything the values and children left
                // unread, such as a trailing null record, is skipped.
                _position = (int)end;
                return node;
            }

            private long ReadOffset()
            {
                ulong value = _isWide
                    ? (ulong)BitConverter.ToInt64(_bytes, _position)
                    : BitConverter.ToUInt32(_bytes, _position);
                _position += _isWide ? 8 : 4;
                return (long)value;
            }

            private object ReadValue()
            {
                // Every integer scalar comes back as long and every float as double, so callers
                // handle only two number types; 'Y' takes 2 bytes, 'B' and 'C' take 1, 'I' and 'F'
                // take 4, 'D' and 'L' take 8.
                char type = (char)_bytes[_position++];
                switch (type)
                {
                    case 'Y': _position += 2; return (long)BitConverter.ToInt16(_bytes, _position - 2);
                    case 'B':
                    case 'C': _position += 1; return (long)_bytes[_position - 1];
                    case 'I': _position += 4; return (long)BitConverter.ToInt32(_bytes, _position - 4);
                    case 'F': _position += 4; return (double)BitConverter.ToSingle(_bytes, _position - 4);
                    case 'D': _position += 8; return BitConverter.ToDouble(_bytes, _position - 8);
                    case 'L': _position += 8; return BitConverter.ToInt64(_bytes, _position - 8);
                    case 'S': return Encoding.UTF8.GetString(ReadBlock());
                    case 'R': return ReadBlock();
                    // Arrays keep their element type: float[], double[], long[], int[] or byte[].
                    case 'f': return ReadArray<float>(4);
                    case 'd': return ReadArray<double>(8);
                    case 'l': return ReadArray<long>(8);
                    case 'i': return ReadArray<int>(4);
                    case 'b':
                    case 'c': return ReadArray<byte>(1);
                    default:
                        throw new ModelFormatException($"The FBX file is damaged: it has a value of an unknown type ({(int)type}).");
                }
            }

            private byte[] ReadBlock()
            {
                // A block's length is always 4 bytes, even in the wide format.
                int length = BitConverter.ToInt32(_bytes, _position);
                _position += 4;
                // A negative length or one past the remaining bytes is rejected before anything is
                // allocated.
                CheckLength(length);
                var block = new byte[length];
                Buffer.BlockCopy(_bytes, _position, block, 0, length);
                _position += length;
                return block;
            }

            private T[] ReadArray<T>(int size) where T : struct
            {
                // The array header is the element count, an encoding flag where 1 means
                // compressed, and the stored byte length, 12 bytes in all.
                int count = BitConverter.ToInt32(_bytes, _position);
                bool isCompressed = BitConverter.ToInt32(_bytes, _position + 4) == 1;
                int length = BitConverter.ToInt32(_bytes, _position + 8);
                _position += 12;

                // The multiplication is checked, so a count such as 600,000,000 doubles overflows
                // int and throws OverflowException, which IsDamage reports as damage.
                int uncompressed = checked(count * size);
                // A compressed array is checked only by its stored length; its inflated size is
                // bounded by the loop below.
                CheckLength(isCompressed ? length : uncompressed);
                if (!isCompressed)
                {
                    var plain = new T[count];
                    // BlockCopy counts bytes, not elements, so 3 doubles copy 24 bytes.
                    Buffer.BlockCopy(_bytes, _position, plain, 0, uncompressed);
                    _position += uncompressed;
                    return plain;
                }

                byte[] raw;
                // The two skipped bytes are the zlib header, since DeflateStream expects raw
                // deflate data; a stored length under 2 makes the MemoryStream constructor throw.
                using (var stream = new MemoryStream(_bytes, _position + 2, length - 2))
                using (var deflate = new DeflateStream(stream, CompressionMode.Decompress))
                using (var inflated = new MemoryStream())
                {
                    // The list only grows as far as the data that's really there, so a count
                    // that promises more than the block holds runs out before it's all taken.
                    var chunk = new byte[81920];
                    while (inflated.Length < uncompressed)
                    {
                        // Each read is capped at what is still missing, so no more than the
                        // uncompressed byte count is ever taken.
                        int more = deflate.Read(chunk, 0, (int)Math.Min(chunk.Length, uncompressed - inflated.Length));
                        if (more <= 0) throw new ModelFormatException("The FBX file is damaged: one of its lists ends too soon.");
                        inflated.Write(chunk, 0, more);
                    }
                    // GetBuffer can be longer than the data written, which is why only the first
                    // uncompressed bytes are copied out.
                    raw = inflated.GetBuffer();
                }

                var array = new T[count];
                Buffer.BlockCopy(raw, 0, array, 0, uncompressed);
                // The cursor moves by the stored compressed length, not by the inflated size.
                _position += length;
                return array;
            }

            private void CheckLength(int length)
            {
                // The length is compared with the remaining bytes by subtraction, so position +
                // length can't overflow.
                if (length < 0 || length > _bytes.Length - _position)
                    throw new ModelFormatException("The FBX file is damaged: it ends too soon.");
            }
        }

        /// <summary>
        /// The other shape, the one that's a task to read: named nodes, each with a few
        /// comma-separated words after it, and a brace behind it when there are more nodes inside.
        /// </summary>
        private sealed class TextParser
        {
            private readonly string _text;
            private int _position;

            public TextParser(string text) { _text = text; }

            public void Read(FbxNode root)
            {
                // Top-level nodes start at depth 0, and reading stops at the end of the text or at
                // a stray '}'.
                ReadChildren(root, 0);
                if (root.Children.Count == 0)
                    throw new ModelFormatException("It isn't an FBX file.");
            }

            private void ReadChildren(FbxNode parent, int depth)
            {
                if (depth > DeepestNesting)
                    throw new ModelFormatException("The FBX file is damaged: its elements are nested too deep.");

                for (; ; )
                {
                    // Blanks, newlines and ';' comments are skipped before each node name.
                    SkipBlank();
                    if (_position >= _text.Length) return;
                    // A '}' closes the current node's children and is consumed here.
                    if (_text[_position] == '}') { _position++; return; }

                    int start = _position;
                    while (_position < _text.Length && _text[_position] != ':' && _text[_position] != '\n') _position++;
                    // A name runs up to ':', and reaching a newline or the end first means the
                    // text isn't in the node format.
                    if (_position >= _text.Length || _text[_position] != ':')
                        throw new ModelFormatException("It isn't an FBX file.");

                    var node = new FbxNode(_text.Substring(start, _position - start).Trim());
                    _position++;
                    parent.Children.Add(node);
                    ReadValues(node, depth);
                }
            }

            private void ReadValues(FbxNode node, int depth)
            {
                // Right after a comma the values may continue on the next line, so newlines are
                // skipped; otherwise a newline ends the node, and "Vertices: 1,2,\n3" gives three
                // values.
                bool hasMore = false;
                for (; ; )
                {
                    SkipBlank(hasMore);
                    if (_position >= _text.Length) return;

                    char c = _text[_position];
                    if (c == '{') { _position++; ReadChildren(node, depth + 1); return; }
                    // A newline or '}' ends the values without consuming it, which leaves the '}'
                    // for ReadChildren to close the parent.
                    if (c == '\n' || c == '}') return;
                    if (c == ',') { _position++; hasMore = true; continue; }
                    // A '*' starts an array of the form "*3 { a: 1,2,3 }".
                    if (c == '*') { ReadArray(node); return; }
                    hasMore = false;

                    if (c == '"') node.Values.Add(ReadQuoted());
                    else node.Values.Add(ToValue(ReadWord()));
                }
            }

            /// <summary>
            /// The count after '*' is passed over, and only the numbers after the first ':' inside
            /// the braces are read, up to '}'.
            /// </summary>
            private void ReadArray(FbxNode node)
            {
                while (_position < _text.Length && _text[_position] != '{') _position++;
                while (_position < _text.Length && _text[_position] != ':' && _text[_position] != '}') _position++;

                var numbers = new List<double>();
                var integers = new List<long>();
                if (_position < _text.Length && _text[_position] == ':')
                {
                    _position++;
                    for (; ; )
                    {
                        SkipBlank();
                        if (_position >= _text.Length || _text[_position] == '}') break;
                        if (_text[_position] == ',') { _position++; continue; }

                        object value = ToValue(ReadWord());
                        if (value is long i) { integers.Add(i); numbers.Add(i); }
                        else if (value is double d) numbers.Add(d);
                        else throw new ModelFormatException("The FBX file is damaged: one of its lists can't be read.");
                    }
                }
                // This steps past the closing '}', or just past the end if the text ran out.
                _position++;

                // An all-integer list becomes long[] and any decimal turns the whole list into
                // double[], so "1,2" gives long[] and "1,2.5" gives double[]; an empty list is
                // long[].
                node.Values.Add(integers.Count == numbers.Count ? (object)integers.ToArray() : numbers.ToArray());
            }

            private string ReadQuoted()
            {
                // The string ends at the next quote; the only escape decoded is &quot;.
                int close = _text.IndexOf('"', _position + 1);
                if (close < 0) throw new ModelFormatException("The FBX file is damaged: it ends too soon.");
                string text = _text.Substring(_position + 1, close - _position - 1).Replace("&quot;", "\"");
                _position = close + 1;
                return text;
            }

            private string ReadWord()
            {
                int start = _position;
                while (_position < _text.Length && ",{}\"\r\n\t ".IndexOf(_text[_position]) < 0) _position++;
                // An empty word means a separator sits where a value belongs, such as a '{' inside
                // an array list.
                if (_position == start) throw new ModelFormatException("It isn't an FBX file.");
                return _text.Substring(start, _position - start);
            }

            private static object ToValue(string word)
            {
                // Integers are tried first, so "5" stays a long while "1.5" or "1e3" becomes a
                // double; anything else is kept as text.
                if (long.TryParse(word, NumberStyles.Integer, CultureInfo.InvariantCulture, out long integer))
                    return integer;
                if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                    return number;
                return word;
            }

            private void SkipBlank(bool isAcrossLines = true)
            {
                while (_position < _text.Length)
                {
                    char c = _text[_position];
                    // A comment runs to the end of its line, and the newline is then judged by the
                    // rule below.
                    if (c == ';') { while (_position < _text.Length && _text[_position] != '\n') _position++; continue; }
                    // A newline is skipped only when isAcrossLines is true, which is how
                    // ReadValues lets a newline end a node.
                    if (c != ' ' && c != '\t' && c != '\r' && (c != '\n' || !isAcrossLines)) return;
                    _position++;
                }
            }
        }
    }
}
