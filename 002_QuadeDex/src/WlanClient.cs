using System;

namespace QuadeDex
{
    public class WlanClientException : Exception
	{
        public WlanClientException()
        {
        } 
	}

    public class SaveProfileException : Exception
    {
        public SaveProfileException()
        {
        } 
    }
}
