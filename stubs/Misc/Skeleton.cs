using System;
namespace Steamworks { public static class SteamUserStats {} }
namespace Fungus { public class Flowchart {} }
