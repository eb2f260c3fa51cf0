/*
 * Names the storefronts an install may come from, plus Unknown.
 */
namespace Posse.App.Services
{
    public enum GamePlatform { Unknown, Steam, Epic, Rockstar }
}
