/*
 * Assigns physical screens to saved screen settings and hands out each screen at most once. The
 * constructor copies Screen.AllScreens into RemainingScreens. Every successful FindScreen,
 * FindPrimary or FindSecondary call removes the screen it returns, so later calls never see it.
 * Because of this, the order of calls decides which settings claim a contested screen first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Fennedor.Helpers
{
    /// <summary>
    /// A screen matcher used to ensure the most accurate mapping
    /// of the best physical screen given a collection of possible matches.
    /// </summary>
    public class ScreenMatcher
    {
        public ScreenMatcher()
        {
            // Screens are read once, here; screens connected or removed after construction are not
            // reflected.
            RemainingScreens = Screen.AllScreens.Select(screen => new ScreenMatcherInfo(screen)).ToList();
        }

        /// <summary>
        /// Shrinks as screens are claimed, so it always holds the screens that are still
        /// unassigned.
        /// </summary>
        public List<ScreenMatcherInfo> RemainingScreens { get; }

        /// <summary>
        /// Find the screen represented by the settings, or null if the screen is not available.
        /// </summary>
        public ScreenMatcherInfo FindScreen(IScreenMatcher settings)
        {
            if (settings == null)
            {
                return null;
            }
            
            // When a manufacturer code or model number is present, matching goes by the identity
            // fields; otherwise it falls back to Id alone.
            if (!string.IsNullOrWhiteSpace(settings.ManufacturerCode) || !string.IsNullOrWhiteSpace(settings.ModelNumber))
            {
                if (!string.IsNullOrWhiteSpace(settings.SerialNumber))
                {
                    // With a serial number, the first screen equal on manufacturer, model and
                    // serial wins.
                    ScreenMatcherInfo matchedExact = RemainingScreens.FirstOrDefault(info => EdidMatch(info, settings));
                    if (matchedExact != null)
                    {
                        RemainingScreens.Remove(matchedExact);
                        return matchedExact;
                    }
                }
                else
                {
                    // Several identical monitors can match here. A single candidate is taken
                    // directly, while two or more must be told apart by Id.
                    List<ScreenMatcherInfo> matchedModels = RemainingScreens.Where(info => EdidMatch(info, settings)).ToList();
                    if (matchedModels.Count == 1)
                    {
                        ScreenMatcherInfo matchLikely = matchedModels[0];
                        RemainingScreens.Remove(matchLikely);
                        return matchLikely;
                    }
                    else if (matchedModels.Count > 1)
                    {
                        // If no candidate shares the Id, nothing is removed and null is returned,
                        // even though model matches existed.
                        ScreenMatcherInfo matchBestExactId = matchedModels.FirstOrDefault(info => info.Id == settings.Id);
                        if (matchBestExactId != null)
                        {
                            RemainingScreens.Remove(matchBestExactId);
                            return matchBestExactId;
                        }
                    }
                }
            }
            else
            {
                // Settings without identity fields can only be matched by Id.
                ScreenMatcherInfo bestScreen = RemainingScreens.FirstOrDefault(info => info.Id == settings.Id);
                if (bestScreen != null)
                {
                    RemainingScreens.Remove(bestScreen);
                    return bestScreen;
                }
            }
            return null;
        }

        public ScreenMatcherInfo FindPrimary(int? primaryId)
        {
            ScreenMatcherInfo primaryScreen = null;

            if (primaryId != null)
            {
                primaryScreen = RemainingScreens.FirstOrDefault(screen => screen.Id == primaryId.Value);
            }

            if (primaryScreen == null)
            {
                // Falls back to the screen Windows flags as primary, but only if an earlier call
                // has not already claimed it.
                primaryScreen = RemainingScreens.FirstOrDefault(screen => screen.Primary);
            }

            if (primaryScreen != null)
            {
                RemainingScreens.Remove(primaryScreen);
            }

            return primaryScreen;
        }

        public ScreenMatcherInfo FindSecondary(int? secondaryId)
        {
            ScreenMatcherInfo secondaryScreen = null;

            if (secondaryId != null)
            {
                secondaryScreen = RemainingScreens.FirstOrDefault(screen => screen.Id == secondaryId.Value);
            }

            if (secondaryScreen == null)
            {
                // Doesn't matter which one, as long as there is one.
                secondaryScreen = RemainingScreens.FirstOrDefault();
            }

            if (secondaryScreen != null)
            {
                RemainingScreens.Remove(secondaryScreen);
            }

            return secondaryScreen;
        }

        /// <summary>
        /// Uses string.Equals, which is ordinal and case-sensitive. The screen is passed first and
        /// the settings second.
        /// </summary>
        private static bool EdidMatch(IScreenMatcher sm1, IScreenMatcher sm2)
        {
            return sm1.ManufacturerCode.Equals(sm2.ManufacturerCode)
                    && sm1.ModelNumber.Equals(sm2.ModelNumber)
                    && sm1.SerialNumber.Equals(sm2.SerialNumber);
        }
    }
}
