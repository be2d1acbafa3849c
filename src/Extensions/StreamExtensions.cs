using System.IO;
using System.Text;

namespace JalvaRo.Extensions
{
	public static class StreamExtensions
	{
		const char CR = '\r';
		const char LF = '\n';
		const char NULL = (char)0;

		/// <summary>
		/// Counts the lines.
		/// </summary>
		/// <returns>The number of lines.</returns>
		/// <param name="stream">An open, seekable stream.</param>
		/// <param name="encoding">Encoding, default is ASCII.</param>
		public static long CountLines(this Stream stream, Encoding encoding = null)
		{
			// Handle null streams
			if (stream == null)
			{
				// A null stream counts as zero lines rather than throwing.
				return 0;
			}

			// We are only using this with ASCII and UTF8
			if (encoding == null || Equals(encoding, Encoding.ASCII) || Equals(encoding, Encoding.UTF8))
			{
				var byteBuffer = new byte[1024 * 1024];
				long count = 0;
				var detectedEOL = NULL;
				var currentChar = NULL;
				int bytesRead;

				// Counting always restarts at offset 0, so the stream must be seekable; its
				// position is left at the end afterwards.
				stream.Seek(0, SeekOrigin.Begin);
				while ((bytesRead = stream.Read(byteBuffer, 0, byteBuffer.Length)) > 0)
				{
					for (var i = 0; i < bytesRead; i++)
					{
						// Each byte is read as one char. UTF-8 multibyte sequences never contain
						// bytes equal to CR or LF, so this also holds for UTF-8.
						currentChar = (char)byteBuffer[i];

						// The first CR or LF found fixes the line ending for the whole stream, and
						// after that only that char is counted. Example: "a\r\nb" counts the CR
						// once, ignores the LF, and the trailing 'b' adds one, giving 2.
						if (detectedEOL != NULL)
						{
							if (currentChar == detectedEOL)
							{
								count++;
							}
						}
						else if (currentChar == LF || currentChar == CR)
						{
							detectedEOL = currentChar;
							count++;
						}
					}
				}

                // Handle last line without an EOL.
                // NULL means the input was zero length.
                // LF/CR were the last characters found meaning we terminated the loop after the last EOL.
                switch (currentChar)
                {
                    // Example: "a\nb" gives 1 EOL plus 1 here, so 2; "a\n" stays at 1.
                    case LF:
                    break;
                    case CR:
                    break;
                    case NULL:
                    break;
                    default:
                        count++;
                    break;
                }

				return count;
			}

			// ASCII and UTF8 are optimized with byte comparisons, otherwise we need to decode to figure out what we need.
			else
			{
				var byteBuffer = new byte[1024 * 1024];
				var charBuffer = new char[byteBuffer.Length];
				long count = 0;
				var detectedEOL = NULL;
				var currentChar = NULL;

				int bytesRead;

                stream.Seek(0, SeekOrigin.Begin);
				while ((bytesRead = stream.Read(byteBuffer, 0, byteBuffer.Length)) > 0)
				{
					int length = encoding.GetChars(byteBuffer, 0, bytesRead, charBuffer, 0);

					for (int i = 0; i < length; i++)
					{
						currentChar = charBuffer[i];

						if (detectedEOL != NULL)
						{
							if (currentChar == detectedEOL)
							{
								count++;
							}
						}
						else if (currentChar == LF || currentChar == CR)
						{
							detectedEOL = currentChar;
							count++;
						}
					}
				}

				// Handle last line without an EOL
                // NULL means the input was zero length.
                // LF/CR were the last characters found meaning we terminated the loop after the last EOL.
                switch (currentChar)
                {
                    case LF:
                    break;
                    case CR:
                    break;
                    case NULL:
                    break;
                    default:
                        count++;
                    break;
                }

				return count;
			}
		}
	}
}
