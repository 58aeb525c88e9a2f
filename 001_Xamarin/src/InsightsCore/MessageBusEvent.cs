/*
 * Message bus event kinds; SendDeviceInfo is the only member.
 */
namespace Xamarin.InsightsCore
{
	enum MessageBusEvent
	{
		SendDeviceInfo
	}
}
