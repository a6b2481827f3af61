/*
 * Exercises the core services through a TestHost container: the seeded schema, the first
 * administrator sign-in, lockout counting, two-step sign-in with TOTP, permission resolution with
 * per-user overrides, and the GST summary and register. Each test builds its own host, so no state
 * carries from one test to the next. Data is seeded directly and read back through fresh contexts
 * from host.NewContext, while services come from host.Get.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using OtpNet;
using TallyInsightPro.Application.CQRS.Commands;
using TallyInsightPro.Application.CQRS.Queries;
using TallyInsightPro.Application.Interfaces;
using TallyInsightPro.Domain.Entities;
using TallyInsightPro.Domain.Enums;
using TallyInsightPro.Infrastructure.Persistence;
using Xunit;

namespace TallyInsightPro.Tests;

public class CoreTests
{
    [Fact]
    public async Task Migration_seeds_the_schema_and_the_administrator_changes_the_first_password_then_signs_in()
    {
        await using var host = await TestHost.CreateAsync();
        await using (var db = host.NewContext())
        {
            // The migration seeds nine permissions, all granted to role 1, and a role 5 named
            // Viewer, but no voucher entries.
            Assert.Equal(9, await db.Permissions.CountAsync());
            Assert.Equal(9, await db.RolePermissions.CountAsync(rp => rp.RoleId == 1));
            Assert.Equal("Viewer", (await db.Roles.SingleAsync(r => r.RoleId == 5)).Name);
            Assert.Equal(0, await db.VoucherEntries.CountAsync());
        }
        var auth = host.Get<IAuthService>();
        var session = host.Get<ICurrentUserContext>();

        // The seeded administrator password is accepted but flagged for change, and the session
        // stays empty until the change completes.
        var first = await auth.LoginAsync("admin", "Admin@123");
        Assert.True(first.Succeeded);
        Assert.True(first.RequiresPasswordChange);
        Assert.Null(session.UserId);

        // Changing the password finishes the sign-in: the session then holds user 1 with the
        // Administrator role, and a Login audit row is written.
        var changed = await auth.ChangePasswordAndCompleteLoginAsync("admin", "Admin@123", "NewSecret#1");
        Assert.True(changed.Succeeded);
        Assert.Equal(1, session.UserId);
        Assert.Equal("Administrator", session.RoleName);
        await using (var db = host.NewContext())
        {
            Assert.Contains(await db.AuditLogs.ToListAsync(), a => a.Action == AuditAction.Login && a.UserId == 1);
        }

        // After the change only the new password works, and the seeded one is refused.
        var again = await auth.LoginAsync("admin", "NewSecret#1");
        Assert.True(again.Succeeded);
        Assert.False(again.RequiresPasswordChange);
        Assert.False((await auth.LoginAsync("admin", "Admin@123")).Succeeded);
    }

    [Fact]
    public async Task Five_wrong_passwords_lock_the_account_a_success_resets_the_count_and_disabled_or_unknown_users_are_refused()
    {
        await using var host = await TestHost.CreateAsync();
        var auth = host.Get<IAuthService>();
        await host.AddUserAsync("clerk", "Right#Pass1");
        await host.AddUserAsync("gone", "Right#Pass1", isActive: false);

        // Four failures and then a success: the success resets the count, so the next four
        // failures still leave the account open.
        for (var i = 0; i < 4; i++) Assert.False((await auth.LoginAsync("clerk", "wrong")).Succeeded);
        Assert.True((await auth.LoginAsync("clerk", "Right#Pass1")).Succeeded);
        for (var i = 0; i < 4; i++) Assert.False((await auth.LoginAsync("clerk", "wrong")).Succeeded);
        Assert.True((await auth.LoginAsync("clerk", "Right#Pass1")).Succeeded);

        // The fifth failure in a row locks the account. After that even the right password fails
        // with IsLockedOut, on both sign-in paths.
        for (var i = 0; i < 5; i++) Assert.False((await auth.LoginAsync("clerk", "wrong")).Succeeded);
        var locked = await auth.LoginAsync("clerk", "Right#Pass1");
        Assert.False(locked.Succeeded);
        Assert.True(locked.IsLockedOut);
        Assert.True((await auth.ChangePasswordAndCompleteLoginAsync("clerk", "Right#Pass1", "Other#Pass1")).IsLockedOut);

        // The change-and-sign-in path counts wrong current passwords as sign-in does.
        await host.AddUserAsync("temp", "Right#Pass1");
        for (var i = 0; i < 5; i++) Assert.False((await auth.ChangePasswordAndCompleteLoginAsync("temp", "wrong", "Other#Pass1")).Succeeded);
        Assert.True((await auth.LoginAsync("temp", "Right#Pass1")).IsLockedOut);

        // A disabled account gets its own message on both paths, while an unknown name gets the
        // same generic message as a wrong password.
        Assert.Equal("Account is disabled.", (await auth.LoginAsync("gone", "Right#Pass1")).FailureReason);
        Assert.Equal("Account is disabled.", (await auth.ChangePasswordAndCompleteLoginAsync("gone", "Right#Pass1", "Other#Pass1")).FailureReason);
        Assert.Equal("Invalid username or password.", (await auth.LoginAsync("nobody", "Right#Pass1")).FailureReason);
    }

    [Fact]
    public async Task Two_factor_enrolment_then_sign_in_asks_for_the_code_and_disable_turns_it_off()
    {
        await using var host = await TestHost.CreateAsync();
        var auth = host.Get<IAuthService>();
        var userId = await host.AddUserAsync("owner", "Right#Pass1");

        // Enrolment returns a Base32 secret and an otpauth URI; the test derives codes from the
        // secret with Otp.NET, as an authenticator app would.
        var setup = await auth.BeginEnableTwoFactorAsync(userId);
        Assert.StartsWith("otpauth://totp/", setup.ProvisioningUri);
        var totp = new Totp(Base32Encoding.ToBytes(setup.Secret));
        // Picks a six-digit code that differs from the current one, so the rejection cannot pass
        // by chance.
        var wrongCode = totp.ComputeTotp() == "123456" ? "654321" : "123456";
        Assert.False(await auth.ConfirmEnableTwoFactorAsync(userId, wrongCode));
        Assert.True(await auth.ConfirmEnableTwoFactorAsync(userId, totp.ComputeTotp()));
        await using (var db = host.NewContext())
        {
            var stored = await db.Users.SingleAsync(u => u.UserId == userId);
            // The stored TotpSecret differs from the secret shown at enrolment, so the column does
            // not hold that secret as given.
            Assert.NotEqual(setup.Secret, stored.TotpSecret);
        }

        // Neither the code nor the change-and-sign-in path stands in for the other step.
        Assert.False((await auth.CompleteTwoFactorLoginAsync("owner", totp.ComputeTotp())).Succeeded);
        var first = await auth.LoginAsync("owner", "Right#Pass1");
        Assert.True(first.RequiresTwoFactor);
        // While two-factor is pending, the change-and-sign-in path is refused and the session
        // stays empty.
        Assert.False((await auth.ChangePasswordAndCompleteLoginAsync("owner", "Right#Pass1", "Other#Pass1")).Succeeded);
        Assert.Null(host.Get<ICurrentUserContext>().UserId);
        Assert.False((await auth.CompleteTwoFactorLoginAsync("owner", wrongCode)).Succeeded);
        // Disabled between the two steps, through the context the service reads.
        var context = host.Get<AppDbContext>();
        // The owner row stays tracked in this context, so IsActive can be flipped and saved twice
        // without reloading the row between the disabled and re-enabled checks.
        var owner = await context.Users.SingleAsync(u => u.UserId == userId);
        owner.IsActive = false;
        await context.SaveChangesAsync();
        Assert.Equal("Account is disabled.", (await auth.CompleteTwoFactorLoginAsync("owner", totp.ComputeTotp())).FailureReason);
        owner.IsActive = true;
        await context.SaveChangesAsync();
        // Once the account is active again, the same code completes sign-in and sets the session
        // to the owner.
        Assert.True((await auth.CompleteTwoFactorLoginAsync("owner", totp.ComputeTotp())).Succeeded);
        Assert.Equal(userId, host.Get<ICurrentUserContext>().UserId);

        await auth.DisableTwoFactorAsync(userId);
        Assert.False((await auth.LoginAsync("owner", "Right#Pass1")).RequiresTwoFactor);
    }

    [Fact]
    public async Task Effective_permissions_are_the_role_grants_with_grant_and_deny_overrides_applied()
    {
        await using var host = await TestHost.CreateAsync();
        var userId = await host.AddUserAsync("viewer", "Right#Pass1");
        var resolver = host.Get<IPermissionResolver>();

        // The user AddUserAsync creates here resolves to six of the nine permissions, and
        // Companies.Sync is not among them.
        var viewer = await resolver.GetEffectivePermissionsAsync(userId);
        Assert.Equal(6, viewer.Count);
        Assert.DoesNotContain("Companies.Sync", viewer);

        // A grant override adds a permission the role lacks, and a deny override removes one the
        // role has.
        await host.SeedAsync(
            new UserPermissionOverride { UserId = userId, PermissionId = 2, IsGranted = true },  // Companies.Sync
            new UserPermissionOverride { UserId = userId, PermissionId = 3, IsGranted = false }); // Ledgers.View
        var adjusted = await host.Get<IPermissionResolver>().GetEffectivePermissionsAsync(userId);
        Assert.Contains("Companies.Sync", adjusted);
        Assert.DoesNotContain("Ledgers.View", adjusted);
        // User 1 holds Settings.Manage through role 1, and an unknown user id resolves to an empty
        // set rather than throwing.
        Assert.True(await resolver.HasPermissionAsync(1, "Settings.Manage"));
        Assert.Empty(await resolver.GetEffectivePermissionsAsync(999));
    }

    [Fact]
    public async Task Gst_summary_and_register_cover_the_company_and_date_window_and_login_runs_through_the_mediator()
    {
        await using var host = await TestHost.CreateAsync();
        // The second company has a voucher on the same May date with a large taxable amount, so a
        // missing company filter would show in the totals.
        var company = new Company { Name = "Acme", FinancialYearFrom = new DateOnly(2026, 4, 1), FinancialYearTo = new DateOnly(2027, 3, 31) };
        var other = new Company { Name = "Other" };
        await host.SeedAsync(company, other);
        var type = new VoucherType { CompanyId = company.CompanyId, Name = "Sales" };
        var otherType = new VoucherType { CompanyId = other.CompanyId, Name = "Sales" };
        // V sets the VoucherType object rather than an id and reuses the voucher number as
        // TallyGuid.
        Voucher V(VoucherType t, int companyId, string number, DateOnly date) => new() { CompanyId = companyId, VoucherType = t, VoucherNumber = number, VoucherDate = date, TallyGuid = number };
        await host.SeedAsync(
            new GstDetail { Voucher = V(type, company.CompanyId, "S1", new DateOnly(2026, 5, 2)), HsnCode = "1001", TaxableAmount = 1000, CgstAmount = 90, SgstAmount = 90 },
            new GstDetail { Voucher = V(type, company.CompanyId, "S2", new DateOnly(2026, 5, 1)), HsnCode = "1002", TaxableAmount = 500, IgstAmount = 90, CessAmount = 5 },
            new GstDetail { Voucher = V(type, company.CompanyId, "S3", new DateOnly(2026, 6, 1)), HsnCode = "1003", TaxableAmount = 700, IgstAmount = 1 },
            new GstDetail { Voucher = V(otherType, other.CompanyId, "X1", new DateOnly(2026, 5, 2)), HsnCode = "1004", TaxableAmount = 9000 });

        var mediator = host.Get<IMediator>();
        // The May totals come from S1 and S2 only: taxable 1000 + 500 = 1500, 90 each of CGST
        // (S1), SGST (S1) and IGST (S2), and cess 5 (S2). S3 on June 1 and X1 of the other company
        // fall outside.
        var may = await mediator.Send(new GetGstSummaryQuery(company.CompanyId, new DateOnly(2026, 5, 1), new DateOnly(2026, 5, 31)));
        Assert.Equal(new GstSummaryResult(1500, 90, 90, 90, 5), may);

        // The window ends on June 1 and S3, dated June 1, appears, so the end date is inclusive.
        // Rows come in date order, S2 (May 1), S1 (May 2), then S3, which puts S2's cess of 5
        // first.
        var register = await host.Get<IGstService>().GetGstRegisterAsync(company.CompanyId, new DateOnly(2026, 5, 1), new DateOnly(2026, 6, 1));
        Assert.Equal(["S2", "S1", "S3"], register.Select(r => r.VoucherNumber));
        Assert.Equal(5, register[0].CessAmount);

        // The same sign-in runs through the mediator as a LoginCommand; on this fresh host the
        // seeded administrator still needs a password change.
        var login = await mediator.Send(new LoginCommand("admin", "Admin@123"));
        Assert.True(login.RequiresPasswordChange);
    }
}
