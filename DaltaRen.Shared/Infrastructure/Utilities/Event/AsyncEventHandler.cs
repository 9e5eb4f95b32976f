using System;
using System.Threading.Tasks;

namespace DaltaRen.Shared.Infrastructure.Utilities.Event
{
    public delegate Task AsyncEventHandler(object sender, EventArgs e);

    public delegate Task AsyncEventHandler<TEventArgs>(object sender, TEventArgs e);
}
