// Declares the namespace imported by MenuUIController, IngameButtonHandlers and NotifyList; none of them uses a type from it.
namespace Evleren.Core.FirebaseFriends.Data
{
}
