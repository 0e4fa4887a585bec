/*
 * Converts three octal-style permission digits (owner, group, other) into a System.IO.UnixFileMode
 * flag set. Each digit is read bitwise, where 4 adds read, 2 adds write and 1 adds execute, and
 * build() ORs the matching flags together. Omitted constructor digits default to zero, which
 * grants nothing.
 */
using System.IO;

namespace GalnoBex.IO
{
    public class UnixFileModeBuilder
    {
        /// <summary>
        /// Only the low three bits of each digit are tested, so higher bits are ignored.
        /// </summary>
        int owner, group, other;

        public UnixFileModeBuilder() : this(0, 0, 0)
        {
        }

        public UnixFileModeBuilder(int owner) : this(owner, 0, 0)
        {
        }

        public UnixFileModeBuilder(int owner, int group) : this(owner, group, 0)
        {
        }

        public UnixFileModeBuilder(int owner, int group, int other)
        {
            this.owner = owner;
            this.group = group;
            this.other = other;
        }             

        /// <summary>
        /// Example: owner 7, group 5 and other 4 give UserRead, UserWrite, UserExecute, GroupRead,
        /// GroupExecute and OtherRead, the same as mode 0754. Fields are only read, so repeated
        /// calls return equal results.
        /// </summary>
        public UnixFileMode build()
        {
            UnixFileMode umode = UnixFileMode.None;

            // Zero or negative digits are skipped entirely, so a negative value adds no flags even
            // though some of its low bits are set.
            if (owner > 0)
            {
                if ((owner & 1) == 1)
                { 
                    umode = umode | UnixFileMode.UserExecute;
                }

                if ((owner & 2) == 2)
                {
                    umode = umode | UnixFileMode.UserWrite;
                }

                if ((owner & 4) == 4)
                {
                    umode = umode | UnixFileMode.UserRead;
                }
            }

            if (group > 0)
            {
                if ((group & 1) == 1)
                {                    
                    umode = umode | UnixFileMode.GroupExecute;
                }

                if ((group & 2) == 2)
                {                    
                    umode = umode | UnixFileMode.GroupWrite;
                }

                if ((group & 4) == 4)
                {                    
                    umode = umode | UnixFileMode.GroupRead;
                }
            }


            if (other > 0)
            {
                if ((other & 1) == 1)
                {                    
                    umode = umode | UnixFileMode.OtherExecute;
                }

                if ((other & 2) == 2)
                {                    
                    umode = umode | UnixFileMode.OtherWrite;
                }

                if ((other & 4) == 4)
                {
                    umode = umode | UnixFileMode.OtherRead;
                }
            }
            
            return umode;
        }
    }
}
