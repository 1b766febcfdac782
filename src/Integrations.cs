/*
 * Looks up optional mod APIs by type name across the loaded assemblies and calls their public
 * static methods through reflection, so nothing is linked at compile time. Init runs once, on the
 * first call to any public member except TradersExtended, and caches MethodInfo handles in static
 * fields. Every wrapper checks its handle and invokes it. On a missing method or a thrown
 * exception it returns false, an empty string or zero instead of throwing. The credit, favor and
 * XP wrappers also skip amounts that are not positive.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

namespace VikingsVillage
{
    /// <summary>
    /// Optional soft dependencies, resolved by reflection at runtime so this plugin never
    /// fails to load on a mod assembly it is missing.
    /// </summary>
    internal static class Integrations
    {
        /// <summary>
        /// Set before any lookup, so a failed or partial Init is never retried and the fields keep
        /// whatever it found.
        /// </summary>
        static bool _init;

        // Marketplace — MarketplaceApi 1.3.0
        static MethodInfo _mReady, _mCredit;
        // Gods — GodsApi
        static MethodInfo _gPatron, _gAddFavor, _gLocalPatron;
        // Guilds — GuildsApi
        static MethodInfo _uTag, _uAddXp, _uLocalIn;

        /// <summary>
        /// Checks the plugin registry by id instead of using reflection, so it needs no Init.
        /// </summary>
        public static bool TradersExtended => Chainloader.PluginInfos.ContainsKey("shudnal.TradersExtended");

        static Type Find(string name)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = null;
                // GetType can throw for some assemblies. Those are skipped, and the first match in
                // load order is returned.
                try { t = asm.GetType(name, false); } catch { }
                if (t != null) return t;
            }
            return null;
        }

        static void Init()
        {
            if (_init) return;
            _init = true;
            try
            {
                Type m = Find("Marketplace.MarketplaceApi");
                if (m != null)
                {
                    _mReady = m.GetMethod("IsReady", BindingFlags.Static | BindingFlags.Public);
                    _mCredit = m.GetMethod("Credit", BindingFlags.Static | BindingFlags.Public);
                    // Both methods are required. If either is missing, _mReady is cleared, which
                    // makes BankReady, BankCredit and HasMod treat the credit API as absent.
                    if (_mReady == null || _mCredit == null)
                    {
                        _mReady = null;
                        Plugin.Log.LogWarning("Marketplace found, but its API is too old (needs 1.3.0+).");
                    }
                    else Plugin.Log.LogInfo("Marketplace integration: coin rewards can go to the bank.");
                }

                Type g = Find("Gods.GodsApi");
                if (g != null)
                {
                    // The patron and guild APIs count as present as soon as the type is found,
                    // even if some methods are missing. Each wrapper checks its own handle.
                    _gPatron = g.GetMethod("GetPatron", BindingFlags.Static | BindingFlags.Public);
                    _gAddFavor = g.GetMethod("AddFavor", BindingFlags.Static | BindingFlags.Public);
                    _gLocalPatron = g.GetMethod("LocalPatron", BindingFlags.Static | BindingFlags.Public);
                    Plugin.Log.LogInfo("Favor of the Gods integration enabled.");
                }
                else if (Chainloader.PluginInfos.ContainsKey("jalvazo.valheim.gods"))
                    Plugin.Log.LogWarning("Favor of the Gods found, but without GodsApi (needs 1.0.1+). Favor rewards are off.");

                Type u = Find("Guilds.GuildsApi");
                if (u != null)
                {
                    _uTag = u.GetMethod("GetGuildTag", BindingFlags.Static | BindingFlags.Public);
                    _uAddXp = u.GetMethod("AddGuildXp", BindingFlags.Static | BindingFlags.Public);
                    _uLocalIn = u.GetMethod("LocalInGuild", BindingFlags.Static | BindingFlags.Public);
                    Plugin.Log.LogInfo("Guilds integration enabled.");
                }
                else if (Chainloader.PluginInfos.ContainsKey("jalvazo.valheim.guilds"))
                    Plugin.Log.LogWarning("Guilds found, but without GuildsApi (needs 1.2.5+). Guild XP rewards are off.");
            }
            catch (Exception e)
            {
                // GetMethod throws AmbiguousMatchException when several public static overloads
                // share a name. That ends Init here and leaves any later handles null.
                Plugin.Log.LogWarning("Integrations: " + e.Message);
            }
        }

        public static bool HasMod(string id)
        {
            Init();
            // Matching ignores case and null becomes empty, so unknown or null ids return false.
            // Each mod is judged by a single handle.
            switch ((id ?? "").ToLowerInvariant())
            {
                case "gods": return _gPatron != null;
                case "guilds": return _uTag != null;
                case "marketplace": return _mReady != null;
                case "traders":
                case "tradersextended": return TradersExtended;
                default: return false;
            }
        }

        public static bool BankReady
        {
            get
            {
                Init();
                if (_mReady == null) return false;
                // The readiness call runs on every access. A throw or a non-bool result counts as
                // not ready.
                try { return (bool)_mReady.Invoke(null, null); }
                catch { return false; }
            }
        }

        public static bool BankCredit(long pid, string name, long amount, string note)
        {
            if (!BankReady || amount <= 0) return false;
            try
            {
                // Arguments are boxed as long, string, long and string. Invoke does not convert
                // them, so the target's parameters must match these types or the call throws into
                // the catch.
                _mCredit.Invoke(null, new object[] { pid, name, amount, note });
                return true;
            }
            catch (Exception e)
            {
                // Logs the whole exception, while the other wrappers log only the message or stay
                // silent.
                Plugin.Log.LogError("Marketplace credit failed (" + amount + " coins for " + name + "): " + e);
                return false;
            }
        }

        public static string PatronOf(long pid)
        {
            Init();
            if (_gPatron == null) return "";
            // A null result becomes an empty string, so callers can compare it without null
            // checks.
            try { return (string)_gPatron.Invoke(null, new object[] { pid }) ?? ""; }
            catch { return ""; }
        }

        public static float AddFavor(long pid, string name, float amount, string note)
        {
            Init();
            if (_gAddFavor == null || amount <= 0f) return 0f;
            try
            {
                // Returns the API's own result. Zero means the call was skipped or failed.
                return (float)_gAddFavor.Invoke(null, new object[] { pid, name, amount, note });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Gods favor reward failed: " + e.Message);
                return 0f;
            }
        }

        public static string LocalPatron()
        {
            Init();
            if (_gLocalPatron == null) return "";
            try { return (string)_gLocalPatron.Invoke(null, null) ?? ""; }
            catch { return ""; }
        }

        public static string GuildTag(long pid)
        {
            Init();
            if (_uTag == null) return "";
            try { return (string)_uTag.Invoke(null, new object[] { pid }) ?? ""; }
            catch { return ""; }
        }

        public static long AddGuildXp(long pid, long amount, string note)
        {
            Init();
            if (_uAddXp == null || amount <= 0) return 0;
            try
            {
                // The result is unboxed as long. Any other return type throws here, and the method
                // returns 0.
                return (long)_uAddXp.Invoke(null, new object[] { pid, amount, note });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Guild XP reward failed: " + e.Message);
                return 0;
            }
        }

        public static bool LocalInGuild()
        {
            Init();
            if (_uLocalIn == null) return false;
            try { return (bool)_uLocalIn.Invoke(null, null); }
            catch { return false; }
        }
    }
}
