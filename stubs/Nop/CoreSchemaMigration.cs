// Stand-in for nopCommerce's own schema: the tables of the core entities the plugin and the host read, made the
// way nopCommerce makes them (Create.TableFor), when the host first starts.
using FluentMigrator;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data.Extensions;
using Nop.Data.Migrations;

namespace Nop.StandIn;

[NopMigration("2025/10/20 00:00:00:0000000", "Nop stand-in core schema")]
public class CoreSchemaMigration : Migration
{
    public override void Up()
    {
        Create.TableFor<Store>();
        Create.TableFor<Setting>();
        Create.TableFor<Language>();
        Create.TableFor<LocaleStringResource>();
        Create.TableFor<Country>();
        Create.TableFor<Currency>();
        Create.TableFor<Customer>();
        Create.TableFor<Address>();
        Create.TableFor<GenericAttribute>();
        Create.TableFor<Product>();
        Create.TableFor<Order>();
        Create.TableFor<OrderItem>();
        Create.TableFor<OrderNote>();
        Create.TableFor<Shipment>();
        Create.TableFor<GiftCard>();
        Create.TableFor<GiftCardUsageHistory>();
        Create.TableFor<RewardPointsHistory>();
        Create.TableFor<Download>();
        Create.TableFor<EmailAccount>();
        Create.TableFor<MessageTemplate>();
        Create.TableFor<QueuedEmail>();
        Create.TableFor<ScheduleTask>();
    }

    public override void Down()
    {
    }
}
