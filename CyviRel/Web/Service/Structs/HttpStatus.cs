/*
 * Holds an integer HTTP status code that only the constructor or a derived class can set.
 */
namespace CyviRel.Web.Service.Structs
{
	public class HttpStatus
	{
		public int Status {get; protected set;}
		public HttpStatus(int status)
		{
			Status = status;
		}
	}
}
