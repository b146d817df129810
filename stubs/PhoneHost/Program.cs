// Stand-in for the phone: starts the shared app without a screen and reads one command a line
// (tap NAME, pick TEXT, open URI, wait SECONDS, show); after each it prints the page in front.
using PhoneHost;

using var phone = Phone.Start();
phone.Show();
string? line;
while ((line = Console.ReadLine()) != null)
{
    if (string.IsNullOrWhiteSpace(line)) continue;
    Console.WriteLine($"> {line.Trim()}");
    phone.Run(line);
    phone.Show();
}
