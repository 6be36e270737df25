/*
 * Tests BTObexFileIO through a subclass that fills the protected btSession and opProgress pointers
 * with blocks from Module1.NewArray. This lets Disconnect, SetPathBackward, Dispose and the string
 * marshalling helpers run without a real connection.
 */
using BTObex;
using Xunit;

namespace Tests
{
    public unsafe class BTObexTests
    {
        class TestFileIO : BTObexFileIO
        {
            public bool HasSession { get { return btSession != null; } }
            public bool HasProgress { get { return opProgress != null; } }

            public void Open()
            {
                btSession = (BTOBEX.Session*)Module1.NewArray((uint)sizeof(BTOBEX.Session));
                // The tests expect SetPathBackward to succeed once this is set, and to fail while
                // the session is null.
                btSession->open = true;
                opProgress = (BTOBEX.Progress*)Module1.NewArray((uint)sizeof(BTOBEX.Progress));
            }

            public char[] Marshal(string str)
            {
                char* cStr = MarshalStringToCStr(str);
                char[] units = new char[str.Length + 1];
                for (int i = 0; i < units.Length; i++)
                {
                    units[i] = cStr[i];
                }
                DeleteMarshaledCStr(cStr);
                return units;
            }
        }

        [Fact]
        public void DisconnectClosesTheSession()
        {
            TestFileIO fileIO = new TestFileIO();
            // Called with no session at all, so it must not throw, and SetPathBackward then gives
            // false.
            fileIO.Disconnect();
            Assert.False(fileIO.SetPathBackward());

            fileIO.Open();
            Assert.True(fileIO.SetPathBackward());
            fileIO.Disconnect();

            Assert.False(fileIO.HasSession);
            Assert.False(fileIO.SetPathBackward());
            fileIO.Dispose();
        }

        [Fact]
        public void DisposeReleasesTheSessionAndTheProgressOnce()
        {
            TestFileIO fileIO = new TestFileIO();
            fileIO.Open();
            fileIO.Dispose();

            Assert.False(fileIO.HasSession);
            Assert.False(fileIO.HasProgress);
            // A second Dispose, with both pointers already null, must not throw or release them
            // again.
            fileIO.Dispose();
        }

        [Fact]
        public void MarshalledStringHoldsItsUtf16UnitsAndTheTerminator()
        {
            // The character outside the Basic Multilingual Plane stays as its two surrogate units,
            // not one character.
            Assert.Equal(new[] { 'O', 'B', '\u00c9', '\ud83d', '\ude00', '\0' }, new TestFileIO().Marshal("OB\u00c9\ud83d\ude00"));
        }
    }
}
