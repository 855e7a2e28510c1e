/*
 * Supplies the iOS Facebook implementation by fetching or adding an IOSFacebook component through
 * the factory.
 */
using UnityEngine;
using static FB;
namespace Facebook
{
	public class IOSFacebookLoader : CompiledFacebookLoader {	

		public IOSFacebookLoader()
		{
		}

		protected override IFacebook fb {
			get{ return FBComponentFactory.GetComponent<IOSFacebook>(IfNotExist.AddNew); }
		}
	}
}
