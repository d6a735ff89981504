/*
 * Carries two strings and a long through read-write properties that store and return values
 * unchanged, with no checks.
 */
namespace Update
{
    public class UpdateFile
    {
        private string m_source;
        private string m_target;
        /// <summary>
        /// Stays zero until Size is set; the setter accepts any value, negative included.
        /// </summary>
        private long m_size;

        public string Source
        {
            get { return m_source; }
            set { m_source = value; }
        }

        public string Target
        {
            get { return m_target; }
            set { m_target = value; }
        }

        public long Size
        {
            get { return m_size; }
            set { m_size = value; }
        }
    }
}
