/*
 * Holds the scoring providers and returns them sorted by Priority, which is the order the engine
 * runs them in. The constructor registers the built-in providers. RegisterProvider ignores null
 * and any provider the list already contains by its equality check.
 */
using System.Collections.Generic;
using System.Linq;
using BrinoRio.Core.Engine.Contracts;
using BrinoRio.Core.Engine.Providers;

namespace BrinoRio.Core.Engine
{
    public class GameScoreProviderRegistry
    {
        private readonly List<IGameScoreProvider> _providers = new List<IGameScoreProvider>();

        public GameScoreProviderRegistry()
        {
            RegisterProvider(new AllowlistScoreProvider());
            RegisterProvider(new BlocklistScoreProvider());
            RegisterProvider(new FullscreenScoreProvider());
            RegisterProvider(new KnownGameScoreProvider());
            RegisterProvider(new PresentFrequencyScoreProvider());
            RegisterProvider(new PathScoreProvider());
        }

        public void RegisterProvider(IGameScoreProvider provider)
        {
            if (provider != null && !_providers.Contains(provider))
            {
                _providers.Add(provider);
            }
        }

        public IEnumerable<IGameScoreProvider> GetOrderedProviders()
        {
            // OrderBy is stable, so providers with equal Priority keep their registration order.
            return _providers.OrderBy(p => p.Priority);
        }
    }
}
