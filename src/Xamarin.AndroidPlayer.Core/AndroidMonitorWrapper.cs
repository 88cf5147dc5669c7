using Newtonsoft.Json;
using NodaTime;
using Xamarin.AndroidPlayer.Legacy;

namespace Xamarin.AndroidPlayer
{
}
