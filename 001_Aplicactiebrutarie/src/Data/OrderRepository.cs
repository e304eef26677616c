using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Aplicactie_brutarie.Data
{
    public static class OrderRepository
    {
        public static string CurrentShift { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        public static Task<int> GetOrCreateDraftOrderIdAsync(int storeId, int routeId, string shift, CancellationToken ct = default)
            => throw new NotImplementedException();

        public static Task BulkSaveItemsAsync(int orderId, List<OrderLineVM> lines, CancellationToken ct = default)
            => throw new NotImplementedException();

        public static Task<List<OrderItem>> GetItemsAsync(int orderId, CancellationToken ct = default)
            => throw new NotImplementedException();
    }
}
